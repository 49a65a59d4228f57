/*
 * Keeps a palette of WPF brushes for tab, background and button colours, and raises
 * PropertyChanged each time a brush property is assigned so that bound elements repaint. The
 * constructor and DarkMode fill the palette from either a dark or a light set of colours. Calling
 * DarkMode again on a live instance therefore recolours everything bound to it without swapping
 * the instance.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace Belmetra.Client.Webview;

public class Theme : INotifyPropertyChanged
{
    /// <summary>
    /// Created with the light palette when the type is first used. Replacing it through the static
    /// setter raises no notification, because only the instance properties notify.
    /// </summary>
    public static Theme DEFAULT { get; set; } = new(false);

    private SolidColorBrush activeTabBackgroundBrush;

    private SolidColorBrush inactiveTabBackgroundBrush;
    private SolidColorBrush activeTabForegroundBrush;
    private SolidColorBrush inactiveTabForegroundBrush;
    private SolidColorBrush background;
    private SolidColorBrush buttonForegroundBrush;
    private SolidColorBrush buttonHighlight;
    private SolidColorBrush buttonHighlightForeground;

    /// <summary>
    /// Delegates to DarkMode, so the brushes are set before the constructor returns. No handler can
    /// be attached yet, so the notifications raised here reach no one.
    /// </summary>
    public Theme(bool darkMode)
    {
        DarkMode(darkMode);
    }

    public SolidColorBrush Background
    {
        get => background;
        // Notifies on every assignment, even when the same brush is assigned again, so bindings
        // always re-read the value.
        set
        {
            background = value;
            // Notify UI about the change
            OnPropertyChanged(nameof(Background));
        }
    }

    public SolidColorBrush ActiveTabBackgroundBrush
    {
        get => activeTabBackgroundBrush;
        set
        {
            activeTabBackgroundBrush = value;
            // Notify UI about the change
            OnPropertyChanged(nameof(ActiveTabBackgroundBrush));
        }
    }

    public SolidColorBrush InactiveTabBackgroundBrush
    {
        get => inactiveTabBackgroundBrush;
        set
        {
            inactiveTabBackgroundBrush = value;
            // Notify UI about the change
            OnPropertyChanged(nameof(InactiveTabBackgroundBrush));
        }
    }

    public SolidColorBrush ActiveTabForegroundBrush
    {
        get => activeTabForegroundBrush;
        set
        {
            activeTabForegroundBrush = value;
            // Notify UI about the change
            OnPropertyChanged(nameof(ActiveTabForegroundBrush));
        }
    }

    public SolidColorBrush ButtonForegroundBrush
    {
        get => buttonForegroundBrush;
        set
        {
            buttonForegroundBrush = value;
            // Notify UI about the change
            OnPropertyChanged(nameof(ButtonForegroundBrush));
        }
    }

    public SolidColorBrush InactiveTabForegroundBrush
    {
        get => inactiveTabForegroundBrush;
        set
        {
            inactiveTabForegroundBrush = value;
            // Notify UI about the change
            OnPropertyChanged(nameof(InactiveTabForegroundBrush));
        }
    }

    public SolidColorBrush ButtonHighlight
    {
        get => buttonHighlight;
        set
        {
            buttonHighlight = value;
            // Notify UI about the change
            OnPropertyChanged(nameof(ButtonHighlight));
        }
    }

    public SolidColorBrush ButtonHighlightForeground
    {
        get => buttonHighlightForeground;
        set
        {
            buttonHighlightForeground = value;
            // Notify UI about the change
            OnPropertyChanged(nameof(ButtonHighlightForeground));
        }
    }

    /// <summary>
    /// Assigns through the properties rather than the fields, so each brush change reaches
    /// subscribers. Each brush is a new instance on every call.
    /// </summary>
    public void DarkMode(bool darkMode)
    {
        ActiveTabForegroundBrush = new SolidColorBrush(Colors.White); // White text for darker backgrounds
        // ConvertFromString parses "#RRGGBB" hex and returns object, hence the cast to Color; with
        // the alpha digits omitted it is opaque. For example, "#1e2125" gives R=30, G=33, B=37.
        ActiveTabBackgroundBrush = darkMode ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1e2125")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#192a41")); // Dark color for the active tab background

        Background = darkMode ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#121315")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#394e74"));
        InactiveTabForegroundBrush = darkMode ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CCCCCC")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CCCCCC")); // Light gray color for inactive tabs with dark background
        ButtonForegroundBrush = darkMode ? new SolidColorBrush(Colors.White) : new SolidColorBrush(Colors.White);
        ButtonHighlight = darkMode ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#333333")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#add1f3"));
        ButtonHighlightForeground = darkMode ? new SolidColorBrush(Colors.White) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#121315"));
    }

    protected virtual void OnPropertyChanged(string propertyName)
    {
        // The null-conditional call makes this a no-op when nothing is subscribed, and it runs
        // handlers synchronously on the caller's thread.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public event PropertyChangedEventHandler PropertyChanged;
}
