// Test double of WPF's MessageBox, which does not load on Linux: it records each text shown.
using System.Collections.Concurrent;

namespace System.Windows
{
    public static class MessageBox
    {
        public static readonly ConcurrentQueue<string> Shown = new();

        public static void Show(string text) => Shown.Enqueue(text);
    }
}
