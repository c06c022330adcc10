using System.Globalization;
using System.Windows;

namespace Welredex.WPF.Services;

public class LocalizationService
{
    public FlowDirection CurrentFlowDirection { get; private set; } = FlowDirection.RightToLeft;

    /// <summary>Sets the interface language; Arabic reads right to left. Number and date formats are left as they are.</summary>
    public void SetLanguage(string language)
    {
        // An unknown culture name throws. At startup it lands in the startup catch and ends the
        // program.
        var culture = new CultureInfo(language);
        // The default is set too, so threads started later use the same UI culture.
        // CurrentCulture, which formats numbers and dates, is left untouched.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
        CurrentFlowDirection = culture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }
}
