// ReSharper disable UnusedParameter.Local, UnusedMember.Global

namespace JalveLia.Translation {
    public class FontFamily {
        // ReSharper disable once UnusedParameter.Local
        public FontFamily(string s) { }
    }

}
