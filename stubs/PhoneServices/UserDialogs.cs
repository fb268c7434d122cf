// Stand-in for Acr.UserDialogs (not served). The dialogs are the phone's own UI: here each one is
// printed to standard output, and ConfirmAsync reads its answer as a line from standard input.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public enum MaskType { None, Clear, Black, Gradient }

    public class UserDialogs
    {
        public static UserDialogs Instance { get; } = new UserDialogs();

        public IDisposable Alert(string message, string title = null, string okText = null)
        {
            Console.WriteLine(string.IsNullOrEmpty(title) ? $"[alert] {message}" : $"[alert] {title}: {message}");
            return null;
        }

        public Task AlertAsync(string message, string title = null, string okText = null, CancellationToken? cancelToken = null)
        {
            Alert(message, title, okText);
            return Task.CompletedTask;
        }

        // The answer is the line typed: the ok text (or y, yes) accepts, anything else cancels.
        public Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null)
        {
            Console.WriteLine($"[confirm] {title}: {message} ({okText ?? "Ok"}/{cancelText ?? "Cancel"})");
            string answer = Console.In.ReadLine()?.Trim() ?? "";
            return Task.FromResult(answer.Equals(okText ?? "Ok", StringComparison.OrdinalIgnoreCase)
                || answer.Equals("y", StringComparison.OrdinalIgnoreCase) || answer.Equals("yes", StringComparison.OrdinalIgnoreCase));
        }

        public void ShowLoading(string title = null, MaskType? maskType = null) => Console.WriteLine($"[loading] {title}");

        public void HideLoading() => Console.WriteLine("[loading hidden]");
    }
}
