using Avalonia.Controls;

namespace Dordabex.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>The drafts dialog's state: its list and feedback line, and the folders it works on.</summary>
    private sealed partial class DraftsDialogContext
    {
        public ListBox list = null!;
        public TextBlock feedback = null!;
        public MainWindow owner = null!;
        public Window dialog = null!;
        public string root = "", recovery = "";
        public string? active;
    }
}
