// Stand-in for the host program's message dialog: the text goes to standard error.
using System;

namespace Controls.MessageBox
{
    public enum NovaMessageBoxImage
    {
        Error,
        Information
    }

    public static class NovaMessageBox
    {
        public static void Show(string text, NovaMessageBoxImage image) => Console.Error.WriteLine($"{image}: {text}");
    }
}
