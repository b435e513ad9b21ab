/*
 * Turns exceptions into log entries and shows WPF message boxes for errors and prompts. Every
 * LogError overload ends in the two-argument form, which passes the exception message and its
 * trimmed stack trace to Logger as two separate entries. Logger drops both unless Logger.Start has
 * already run. The two ShowMsgBox overloads map each ErrorType to a MessageBox icon. One returns
 * the raw button result; the other reduces it to SUCCESS or FAILURE.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;


namespace Common
{
    public static class ErrorHandler
    {
        /// <summary>
        /// This method logs an error in Log File.
        /// </summary>
        public static void LogError(Exception e, bool fatal)
        {
            // A null exception writes nothing, so callers may pass null without checking it first.
            if (e != null)
            {
                // The message is written as a timestamped Error entry, and the stack trace follows
                // as an untagged entry. Each WriteMessage call takes the logger lock on its own,
                // so another thread's message can land between the two lines.
                Logger.WriteMessage(LogType.Error, e.Message);
                // The null-conditional turns a missing stack trace, as on an exception that was
                // never thrown, into null. The concatenation then writes only the prefix.
                Logger.WriteMessage("Stack Trace  : " + e.StackTrace?.Trim());
            }
        }

        public static void LogError(Exception e)
        {
            LogError(e, false);
        }

        public static void LogError(Exception e, bool fatal, string userMessage)
        {
            // The dialog blocks until dismissed, and only then is the error logged.
            MessageBox.Show(userMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Error);

            LogError(e, fatal);
        }

        /// <summary>
        /// Returns None for an ErrorType not handled here, without showing any dialog.
        /// </summary>
        public static MessageBoxResult ShowMsgBox(string userMessage, string caption, MessageBoxButton buttons, ErrorType errType)
        {
            // Critical maps to the Stop icon and Exclamation to Warning. The caller's button set
            // is passed through unchanged.
            switch (errType)
            {
                case ErrorType.Information:
                    return MessageBox.Show(userMessage, caption, buttons, MessageBoxImage.Information);
                case ErrorType.Critical:
                    return MessageBox.Show(userMessage, caption, buttons, MessageBoxImage.Stop);
                case ErrorType.Exclamation:
                    return MessageBox.Show(userMessage, caption, buttons, MessageBoxImage.Warning);
                case ErrorType.None:
                    return MessageBox.Show(userMessage, caption, buttons, MessageBoxImage.None);
                case ErrorType.Question:
                    return MessageBox.Show(userMessage, caption, buttons, MessageBoxImage.Question);
                default:
                    break;
            }

            return MessageBoxResult.None;
        }

        /// <summary>
        /// SUCCESS only when the user presses OK. Cancel, closing the box, or an unhandled type
        /// gives FAILURE. Critical offers OK only.
        /// </summary>
        public static Result ShowMsgBox(string userMessage, string caption, ErrorType errType)
        {
            switch (errType)
            {
                case ErrorType.Information:
                    if (MessageBox.Show(userMessage, caption, MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                        return Result.SUCCESS;
                    break;
                case ErrorType.Critical:
                    if (MessageBox.Show(userMessage, caption, MessageBoxButton.OK, MessageBoxImage.Stop) == MessageBoxResult.OK) 
                        return Result.SUCCESS;
                    break;
                case ErrorType.Exclamation:
                    if (MessageBox.Show(userMessage, caption, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                        return Result.SUCCESS;
                    break;
                case ErrorType.None:
                    if (MessageBox.Show(userMessage, caption, MessageBoxButton.OKCancel, MessageBoxImage.None) == MessageBoxResult.OK)
                        return Result.SUCCESS;
                    break;
                case ErrorType.Question:
                    if (MessageBox.Show(userMessage, caption, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                        return Result.SUCCESS;
                    break;
                default:
                    break;
            }

            return Result.FAILURE;
        }
    }
}
