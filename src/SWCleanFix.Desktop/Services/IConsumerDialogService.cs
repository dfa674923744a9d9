/*
 * Abstracts message boxes: Confirm returns a boolean choice, Inform only shows text, each with a
 * default icon.
 */
using System.Windows;

namespace SWCleanFix.Desktop.Services;

public interface IConsumerDialogService
{
    bool Confirm(string title, string message, MessageBoxImage icon = MessageBoxImage.Question);
    void Inform(string title, string message, MessageBoxImage icon = MessageBoxImage.Information);
}
