/*
 * A plain value and label pair whose label defaults to empty.
 */
namespace Welredex.WPF.ViewModels
{
    public class ChartPoint
    {
        public double Value { get; set; }
        public string Label { get; set; } = string.Empty;
    }
}
