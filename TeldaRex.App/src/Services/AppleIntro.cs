using AVFoundation;
using CoreAnimation;
using CoreGraphics;
using Foundation;
using UIKit;
using TeldaRex.UI;

namespace TeldaRex.App.Services;

/// <summary>The native app's opening film. It plays once, muted, in a view laid over the web view, and is not shown
/// when the system asks for reduced motion, during an end-to-end run, when the user has turned it off, or when the
/// file is missing. It fades out once the film has ended and the first screen has been shown, after at most fifteen
/// seconds, or when it is tapped.
///
/// The film is fitted to the view's aspect; in a frame taller than 16:9 its band is feathered at top and bottom by a
/// gradient mask.</summary>
internal sealed class AppleIntro : UIView
{
    /// <summary>
    /// Upper bound on how long the film can cover the app, even if it never ends or the first
    /// screen is never shown.
    /// </summary>
    private const double MaxSeconds = 15;
    private const double FadeSeconds = 0.45;

    /// <summary>
    /// Script for the page that sets a flag on the window, so the page can tell the native film is
    /// being shown.
    /// </summary>
    public const string PageFlag = "window.__wwNativeIntro = true;";

    private readonly AVPlayer _player;
    private readonly AVPlayerLayer _layer;
    private bool _gone;
    private bool _ended;
    private bool _shown;
    private NSObject _endObserver;

    /// <summary>
    /// The background matches the film's surroundings, so the bars left by aspect fitting do not
    /// stand out.
    /// </summary>
    private AppleIntro(NSUrl film)
    {
        BackgroundColor = UIColor.FromRGB(2, 18, 35);
        AutoresizingMask = UIViewAutoresizing.FlexibleWidth | UIViewAutoresizing.FlexibleHeight;
        _player = new AVPlayer(film) { Muted = true };
        _layer = AVPlayerLayer.FromPlayer(_player);
        _layer.VideoGravity = AVLayerVideoGravity.ResizeAspect;
        Layer.AddSublayer(_layer);
        // A tap skips the film; Leave guards against being called twice.
        AddGestureRecognizer(new UITapGestureRecognizer(Leave));
    }

    /// <summary>Adds the film over the web view and starts it, unless motion is reduced, an end-to-end run is active,
    /// the user has turned the film off, or the film is not in the bundle.</summary>
    public static void Show(UIView webView)
    {
        var path = Path.Combine(NSBundle.MainBundle.ResourcePath, "wwwroot", "media", "intro.mp4");
        if (UIAccessibility.IsReduceMotionEnabled || E2eHarness.IsActive || !PreferenceStore.Get("ww.prefs.IntroFilm", fallback: true) ||
            !File.Exists(path))
        {
            return;
        }

        var intro = new AppleIntro(NSUrl.FromFilename(path)) { Frame = webView.Bounds };
        webView.AddSubview(intro);
        intro.Start();
    }

    public override void LayoutSubviews()
    {
        base.LayoutSubviews();
        _layer.Frame = Bounds;

        // In a frame no taller than 16:9 the film fills the width and needs no mask. In a taller one it sits in a
        // band across the middle, whose top and bottom edges are feathered.
        if (Bounds.Height * 16 <= Bounds.Width * 9)
        {
            _layer.Mask = null;
            return;
        }

        // The band's height at 16:9 for the full width, e.g. a 390-point-wide view gives a
        // 219.4-point band.
        var width = Bounds.Width * 9 / 16;

        // The mask is made once and reused on later layouts.
        var mask = _layer.Mask as CAGradientLayer ?? new CAGradientLayer
        {
            Colors = [UIColor.Clear.CGColor, UIColor.Black.CGColor, UIColor.Black.CGColor, UIColor.Clear.CGColor],

            // Fades over the outer 18% at each end.
            Locations = [0, NSNumber.FromDouble(0.18), NSNumber.FromDouble(0.82), NSNumber.FromDouble(1)],
        };
        // The mask frame is centred vertically over the band, so the feathered edges meet the
        // film's top and bottom.
        mask.Frame = new CGRect(0, (Bounds.Height - width) / 2, Bounds.Width, width);
        _layer.Mask = mask;
    }

    private void Start()
    {
        // The end notification may arrive off the main thread, so the flags are read and set on
        // the main thread.
        _endObserver = AVPlayerItem.Notifications.ObserveDidPlayToEndTime(_player.CurrentItem,
            (_, _) => InvokeOnMainThread(() =>
            {
                _ended = true;
                if (_shown)
                {
                    Leave();
                }
            }));

        _player.Play();
        // The timer fires once; if the intro has already left by then, Leave returns at once.
        NSTimer.CreateScheduledTimer(MaxSeconds, _ => Leave());
        FirstScreen.Shown += OnFirstScreen;
        // Handles a first screen already shown before the subscription, which would otherwise
        // never raise Shown here.
        if (FirstScreen.IsShown)
        {
            OnFirstScreen();
        }
    }

    /// <summary>
    /// Unsubscribes first so a repeated Shown event cannot run this again.
    /// </summary>
    private void OnFirstScreen()
    {
        FirstScreen.Shown -= OnFirstScreen;
        InvokeOnMainThread(() =>
        {
            _shown = true;
            if (_ended)
            {
                Leave();
            }
        });
    }

    private void Leave()
    {
        // The tap, the timer, the film's end and the first screen can each call this; only the
        // first call fades out.
        if (_gone)
        {
            return;
        }

        _gone = true;
        FirstScreen.Shown -= OnFirstScreen;
        _endObserver?.Dispose();
        // Taps pass through to the web view during the fade.
        UserInteractionEnabled = false;

        Animate(FadeSeconds, () => Alpha = 0, () =>
        {
            _player.Pause();
            RemoveFromSuperview();
            // The player is disposed only after the view is removed, so the layer does not draw
            // from a released player.
            _player.Dispose();
        });
    }
}
