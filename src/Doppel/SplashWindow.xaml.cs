using System.Windows;
using System.Windows.Media.Animation;

namespace Doppel;

/// <summary>
/// 起動時のスプラッシュ。App が最低表示時間の経過後に PlayFadeOut で閉じます。
/// </summary>
public partial class SplashWindow : Window
{
    private const double FadeOutSeconds = 0.4;

    public SplashWindow()
    {
        InitializeComponent();
        LogoImage.Source = AppIcon.LogoImage;
        ProductNameText.Text = AppBranding.ProductName;
        TaglineText.Text = AppBranding.Tagline;
        PhaseText.Text = AppBranding.PhaseLabel;
        VersionText.Text = $"v{AppBranding.VersionLabel}";
    }

    /// <summary>
    /// Fades the whole window out; the callback runs once on the UI thread when the animation has
    /// finished, and the caller closes the window there.
    /// </summary>
    public void PlayFadeOut(Action onCompleted)
    {
        var animation = new DoubleAnimation(Opacity, 0, TimeSpan.FromSeconds(FadeOutSeconds))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
        };
        animation.Completed += (_, _) => onCompleted();
        BeginAnimation(OpacityProperty, animation);
    }
}
