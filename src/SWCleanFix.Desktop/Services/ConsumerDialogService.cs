/*
 * Shows modal message boxes. Confirm asks a Yes/No question with No as the default and returns
 * true only when Yes is chosen. Inform shows a notice with only an OK button.
 */
using System.Windows;

namespace SWCleanFix.Desktop.Services;

public sealed class ConsumerDialogService : IConsumerDialogService
{
    public bool Confirm(string title, string message, MessageBoxImage icon = MessageBoxImage.Question)
    {
        return MessageBox.Show(message, title, MessageBoxButton.YesNo, icon, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    public void Inform(string title, string message, MessageBoxImage icon = MessageBoxImage.Information)
    {
        MessageBox.Show(message, title, MessageBoxButton.OK, icon);
    }
}
