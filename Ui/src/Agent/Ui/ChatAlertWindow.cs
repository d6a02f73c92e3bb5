internal sealed class ChatAlertWindow : Form
{
    /// <summary>
    /// Appears without taking focus from the window the user is in.
    /// </summary>
    protected override bool ShowWithoutActivation => true;
}
