/*
 * Shows score-change histograms for up to five yearly score sets plus an overall comparison, and
 * prints the window. Callers fill the YearCompare lists with DifferenceItem values, then call
 * InitData, which binds the lists to bar series that take each item's Difference as the argument.
 * BtnPrint_OnClick sends the whole window to a printer.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Charts;

namespace EmdsForArcGisPro3.ResultsForm;

/// <summary>
/// Interaction logic for DisplayHistogram.xaml
/// </summary>
public partial class DisplayHistogram
{
        
    /// <summary>
    /// Always bound to FirstHistogramSeries by InitData, whatever NumOfYears is.
    /// </summary>
    public List<DifferenceItem> YearCompareOneToTwo { get; set; } = new List<DifferenceItem>();
    public List<DifferenceItem> YearCompareTwoToThree{ get; set; } = new List<DifferenceItem>();
    public List<DifferenceItem> YearCompareThreeToFour{ get; set; } = new List<DifferenceItem>();
    public List<DifferenceItem> YearCompareFourToFive{ get; set; } = new List<DifferenceItem>();
    /// <summary>
    /// Bound only when InitData gets ShowOverall true and NumOfYears above 2.
    /// </summary>
    public List<DifferenceItem> YearCompareOverall { get; set; } = new List<DifferenceItem>();
    public int NumberOfBins { get; set; } = 5;

    public string ChartTitle { get; set; } = "Histogram1"; 

    public DisplayHistogram()
    {
        InitializeComponent();
    }

    /// <summary>
    /// NumOfYears picks the adjacent-year series: 2 or less gives only the first series, 3 adds
    /// 2-3, 4 adds 3-4, and 5 or more adds 4-5. Each call appends new series to MyDiagram2D and
    /// keeps any added earlier. The lists are handed to the series as they are, so fill them before
    /// calling.
    /// </summary>
    public void InitData(int NumOfYears, bool ShowOverall)
    {
        FirstHistogramSeries.DataSource = YearCompareOneToTwo;

        if (NumOfYears > 2)
        {
            var series2 = new BarSideBySideSeries2D
            {
                DisplayName = "Histogram 2-3",
                DataSource = YearCompareTwoToThree,
                ArgumentDataMember = "Difference",
            };
            MyDiagram2D.Series.Add(series2);

            if (NumOfYears > 3)
            {


                var series3 = new BarSideBySideSeries2D
                {
                    DisplayName = "Histogram 3-4",
                    DataSource = YearCompareThreeToFour,
                    ArgumentDataMember = "Difference",
                };
                MyDiagram2D.Series.Add(series3);
            }

            if (NumOfYears > 4)
            {


                var series4 = new BarSideBySideSeries2D
                {
                    DisplayName = "Histogram 4-5",
                    DataSource = YearCompareFourToFive,
                    ArgumentDataMember = "Difference",
                };
                MyDiagram2D.Series.Add(series4);
            }

            if (ShowOverall)
            {
                var series5 = new BarSideBySideSeries2D
                {
                    DisplayName = "Histogram Overall",
                    DataSource = YearCompareOverall,
                    ArgumentDataMember = "Difference",
                };
                MyDiagram2D.Series.Add(series5);
            }
        }
        else
        {
            // With two years or fewer the chart is set Hidden and then straight back to Visible,
            // so it ends visible.
            MainHistogram.Visibility = Visibility.Hidden;
            MainHistogram.Visibility = Visibility.Visible;
        }
    }




    private void BtnPrint_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var pd = new PrintDialog();

            // ShowDialog returns a nullable bool, so only an explicit true prints.
            if (pd.ShowDialog() == true)
            {
                pd.PrintVisual(this, "Histogram Display");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error printing: " + ex.Message, "Print Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
