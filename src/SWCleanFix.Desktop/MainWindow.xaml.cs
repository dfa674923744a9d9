/*
 * Main window that binds to the view model and shows the product experience language. When it
 * loads, it fits its size to the screen work area and translates static text. After that it
 * translates again on every LanguageChanged event, and it stops listening when it closes.
 * Translation walks the visual tree from the window down, covering unbound text blocks, string
 * content, help text and DataGrid headers.
 */
using System.Windows;
using SWCleanFix.Desktop.Services;
using SWCleanFix.Desktop.ViewModels;

namespace SWCleanFix.Desktop;

public partial class MainWindow : Window
{
    private readonly ProductExperienceService _productExperience;

    public MainWindow(MainViewModel viewModel, ProductExperienceService productExperience)
    {
        _productExperience = productExperience;
        InitializeComponent();
        DataContext = viewModel;
        Loaded += (_, _) =>
        {
            FitCurrentWorkArea();
            ApplyLanguage();
        };
        Closed += (_, _) => _productExperience.LanguageChanged -= ProductExperienceOnLanguageChanged;
        _productExperience.LanguageChanged += ProductExperienceOnLanguageChanged;
    }

    /// <summary>
    /// Dispatcher.Invoke moves the update onto the window's thread, since the event may be raised
    /// elsewhere, and it blocks the raiser until translation finishes.
    /// </summary>
    private void ProductExperienceOnLanguageChanged(object? sender, EventArgs e) => Dispatcher.Invoke(ApplyLanguage);

    private void ApplyLanguage()
    {
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(_productExperience.LanguageCode);
        // Translation starts from the currently shown title, so a later language change passes
        // already translated text to TranslateStatic.
        Title = _productExperience.TranslateStatic(Title);
        TranslateVisual(this);
    }

    /// <summary>
    /// The minimum sizes are clamped first so they can't exceed the work area. For example,
    /// MinWidth 1200 on a 1024-wide area becomes 1024.
    /// </summary>
    private void FitCurrentWorkArea()
    {
        var workArea = SystemParameters.WorkArea;
        MinWidth = Math.Min(MinWidth, workArea.Width);
        MinHeight = Math.Min(MinHeight, workArea.Height);
        var fit = WindowFitPolicy.Fit(Width, Height, workArea.Width, workArea.Height);
        Width = fit.Width;
        Height = fit.Height;
    }

    private void TranslateVisual(DependencyObject parent)
    {
        // Data-bound text is skipped because it comes from the view model and would be replaced
        // anyway.
        if (parent is System.Windows.Controls.TextBlock textBlock && !System.Windows.Data.BindingOperations.IsDataBound(textBlock, System.Windows.Controls.TextBlock.TextProperty) && !string.IsNullOrWhiteSpace(textBlock.Text))
            textBlock.Text = _productExperience.TranslateStatic(textBlock.Text);

        if (parent is System.Windows.Controls.ContentControl { Content: string content } contentControl)
        {
            var translated = _productExperience.TranslateStatic(content);
            contentControl.Content = translated;
            // Underscores that mark access keys are removed for the automation name, so "_Scan"
            // becomes "Scan".
            System.Windows.Automation.AutomationProperties.SetName(contentControl, translated.Replace("_", string.Empty, StringComparison.Ordinal));
        }

        if (!string.IsNullOrWhiteSpace(System.Windows.Automation.AutomationProperties.GetHelpText(parent)))
            System.Windows.Automation.AutomationProperties.SetHelpText(parent, _productExperience.TranslateStatic(System.Windows.Automation.AutomationProperties.GetHelpText(parent)));

        if (parent is System.Windows.Controls.DataGrid grid)
            foreach (var column in grid.Columns.Where(column => column.Header is string))
                column.Header = _productExperience.TranslateStatic((string)column.Header);

        // Only elements already in the visual tree are reached by this recursion.
        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); index++)
            TranslateVisual(System.Windows.Media.VisualTreeHelper.GetChild(parent, index));
    }
}
