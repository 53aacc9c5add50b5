// Stand-in for DevExpress.Xpf.Editors.ProgressBarEdit: a WPF ProgressBar; ProgressBarMarqueeStyleSettings make it indeterminate.
using System.Windows.Controls;

namespace DevExpress.Xpf.Editors;

public class ProgressBarEdit : ProgressBar
{
    private ProgressBarMarqueeStyleSettings _styleSettings;

    public ProgressBarMarqueeStyleSettings StyleSettings
    {
        get => _styleSettings;
        set
        {
            _styleSettings = value;
            IsIndeterminate = value != null;
        }
    }
}

public class ProgressBarMarqueeStyleSettings
{
}
