/*
 * Reads lines of text from an image with Vision's on-device recognition and returns them as an
 * OcrResult. RecognizeAsync decodes the bytes into a UIImage and builds a recognize-text request.
 * The request's callback keeps each observation's best candidate, with its box measured from the
 * top left. The request is then performed through an image request handler that is told the
 * image's orientation. The outcome reaches the caller through a TaskCompletionSource, which either
 * the callback or a failed Perform settles.
 */
using CoreGraphics;
using Foundation;
using ImageIO;
using UIKit;
using Vision;
using TeldaRex.Application.Ingestion.Plans;

namespace TeldaRex.App.Services;

/// <summary>Apple's on-device text recognition (Vision). Accurate recognition, which reads a printed statement line
/// by line, and language correction off, because a correction would turn a name into a word.</summary>
public sealed class VisionOcr : IOcrEngine
{
    public bool IsSupported => true;

    public Task<OcrResult> RecognizeAsync(byte[] image, string contentType, CancellationToken ct = default)
    {
        // Both the request's error path and a failed Perform can try to settle this, so the Try
        // methods let the first outcome stand and ignore the second.
        var completion = new TaskCompletionSource<OcrResult>();
        using var data = NSData.FromArray(image);
        // A decoding failure throws directly to the caller rather than through the returned task,
        // because the method is not async.
        using var input = UIImage.LoadFromData(data) ?? throw new InvalidOperationException("The image could not be decoded.");
        var cgImage = input.CGImage ?? throw new InvalidOperationException("The image could not be decoded.");

        var request = new VNRecognizeTextRequest((req, error) =>
        {
            if (error is not null)
            {
                completion.TrySetException(new InvalidOperationException(error.LocalizedDescription));
                return;
            }

            var lines = new List<OcrLine>();
            foreach (var observation in req.GetResults<VNRecognizedTextObservation>() ?? [])
            {
                // Only the single best guess per line is kept, and blank candidates are dropped,
                // so an empty image yields an empty line list.
                var candidate = observation.TopCandidates(1).FirstOrDefault();
                if (candidate is null || string.IsNullOrWhiteSpace(candidate.String))
                {
                    continue;
                }

                // Vision's boxes are normalised to 0..1 with the origin at the lower left, so the line's top is
                // flipped to be measured from the top.
                var box = observation.BoundingBox;
                // For example, a box with Y 0.7 and height 0.05 gives a top of 1 − 0.75 = 0.25.
                lines.Add(new OcrLine(candidate.String, box.X, 1 - (box.Y + box.Height), box.Width, box.Height));
            }

            completion.TrySetResult(new OcrResult(lines));
        })
        {
            RecognitionLevel = VNRequestTextRecognitionLevel.Accurate,
            UsesLanguageCorrection = false,
        };

        using var handler = new VNImageRequestHandler(cgImage, Orientation(input.Orientation), new VNImageOptions());
        if (!handler.Perform([request], out var performError))
        {
            completion.TrySetException(new InvalidOperationException(performError?.LocalizedDescription ?? "Vision could not read the image."));
        }

        // Cancellation ends only the caller's wait; recognition itself is not stopped.
        return completion.Task.WaitAsync(ct);
    }

    /// <summary>
    /// Values not listed here fall back to Up.
    /// </summary>
    private static CGImagePropertyOrientation Orientation(UIImageOrientation orientation) => orientation switch
    {
        UIImageOrientation.Up => CGImagePropertyOrientation.Up,
        UIImageOrientation.Down => CGImagePropertyOrientation.Down,
        UIImageOrientation.Left => CGImagePropertyOrientation.Left,
        UIImageOrientation.Right => CGImagePropertyOrientation.Right,
        UIImageOrientation.UpMirrored => CGImagePropertyOrientation.UpMirrored,
        UIImageOrientation.DownMirrored => CGImagePropertyOrientation.DownMirrored,
        UIImageOrientation.LeftMirrored => CGImagePropertyOrientation.LeftMirrored,
        UIImageOrientation.RightMirrored => CGImagePropertyOrientation.RightMirrored,
        _ => CGImagePropertyOrientation.Up,
    };
}
