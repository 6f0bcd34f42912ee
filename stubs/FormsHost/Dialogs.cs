// The host's stand-in: the alerts, action sheets and prompts that Forms asks the platform to show
// (MessagingCenter "Xamarin.SendAlert", "Xamarin.ShowActionSheet", "Xamarin.SendPrompt"). Each is
// printed and answered, in the order shown, by the next answer: a line of the input, or in tests
// one the test queued. An answer is a button's text (for a prompt, the text typed); an empty
// answer cancels.
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace TalkHost
{
    public sealed partial class Host
    {
        readonly Queue<string> answers = new Queue<string>();
        readonly List<object> dialogs = new List<object>();

        // The callbacks are methods of this object: MessagingCenter keeps its subscribers weakly.
        void SubscribeDialogs()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, OnAlert);
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, OnActionSheet);
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, OnPrompt);
        }

        void UnsubscribeDialogs()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(this, Page.PromptSignalName);
        }

        void OnAlert(Page page, AlertArguments args)
        {
            Show("alert", args.Title, args.Message, args.Accept, args.Cancel);
            Ask(args);
        }

        void OnActionSheet(Page page, ActionSheetArguments args)
        {
            Show("action sheet", args.Title, null, Buttons(args).ToArray());
            Ask(args);
        }

        void OnPrompt(Page page, PromptArguments args)
        {
            Show("prompt", args.Title, args.Message, args.Accept, args.Cancel);
            Ask(args);
        }

        void Show(string kind, string title, string message, params string[] buttons)
        {
            Print(kind + ": " + title);
            if (!string.IsNullOrEmpty(message))
                Print("  " + message.Replace("\n", "\n  "));
            Print("  " + string.Join(" ", buttons.Where(b => b != null).Select(b => "[" + b + "]")));
        }

        void Ask(object dialog)
        {
            lock (gate)
                dialogs.Add(dialog);
            AnswerDialogs();
        }

        /// <summary>Gives the waiting answers to the waiting dialogs, oldest first.</summary>
        void AnswerDialogs()
        {
            lock (gate)
            {
                while (dialogs.Count > 0 && answers.Count > 0)
                {
                    string answer = answers.Dequeue();
                    Print("answer: " + answer);
                    Action close = Close(dialogs[0], answer);
                    if (close == null)
                    {
                        Print("  (no such button: " + answer + ")");
                        continue;
                    }
                    dialogs.RemoveAt(0);
                    Loop.Enqueue(close);
                }
            }
        }

        /// <summary>What closing the dialog with this answer does; null for an answer it does not take.</summary>
        static Action Close(object dialog, string line)
        {
            string answer = line.Trim();
            switch (dialog)
            {
                case AlertArguments alert:
                    if (alert.Accept == null || answer.Length == 0 || Is(answer, alert.Cancel))
                        return () => alert.SetResult(false);
                    if (Is(answer, alert.Accept))
                        return () => alert.SetResult(true);
                    return null;
                case ActionSheetArguments sheet:
                    if (answer.Length == 0)
                        return () => sheet.SetResult(sheet.Cancel);
                    string button = Buttons(sheet).FirstOrDefault(b => Is(answer, b));
                    if (button == null)
                        return null;
                    return () => sheet.SetResult(button);
                case PromptArguments prompt:
                    if (answer.Length == 0)
                        return () => prompt.SetResult(null);
                    return () => prompt.SetResult(line);
                default:
                    return null;
            }
        }

        static IEnumerable<string> Buttons(ActionSheetArguments sheet) =>
            (sheet.Buttons ?? Enumerable.Empty<string>()).Concat(new[] { sheet.Destruction, sheet.Cancel });

        static bool Is(string answer, string button) =>
            button != null && string.Equals(answer, button.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
