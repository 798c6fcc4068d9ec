/*
 * Shows the system print dialog preset to a saved printer and ticket, and returns the chosen
 * printer's full name and ticket, or null when the dialog is cancelled.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;

namespace PhotoAtelier;

internal static class PrinterPreferences
{
    public static (string PrinterName, PrintTicket Ticket)? Show(Window owner, string? printerName, PrintTicket? ticket)
    {
        var dialog = new PrintDialog();
        using var server = new PrintServer();
        using var saved = printerName is null ? null : new PrintQueue(server, printerName);
        if (saved is not null) dialog.PrintQueue = saved;
        // The ticket is cloned so that changes made in the dialog do not touch the caller's
        // ticket.
        if (ticket is not null) dialog.PrintTicket = ticket.Clone();
        owner.Activate();
        if (dialog.ShowDialog() != true) return null;
        using var queue = dialog.PrintQueue ?? throw new InvalidOperationException("Принтер не выбран.");
        var chosen = dialog.PrintTicket ?? throw new InvalidOperationException("Драйвер не вернул настройки печати.");
        return (queue.FullName, chosen);
    }
}
