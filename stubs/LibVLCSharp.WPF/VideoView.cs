// Stand-in for LibVLCSharp.WPF's VideoView (a renderer), used where the package cannot be had:
// a control that holds a MediaPlayer and draws nothing, so the NVR's XAML builds off Windows.
// On Windows NVR.App uses the real package.
using System.Windows;
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    public static readonly DependencyProperty MediaPlayerProperty = DependencyProperty.Register(
        nameof(MediaPlayer), typeof(MediaPlayer), typeof(VideoView));

    public MediaPlayer? MediaPlayer
    {
        get => (MediaPlayer?)GetValue(MediaPlayerProperty);
        set => SetValue(MediaPlayerProperty, value);
    }
}
