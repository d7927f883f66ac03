namespace TeldaRex.App.Services;

// Which kinds of file a statement picker offers.
public enum PickKind
{
    /// <summary>
    /// Lets the user choose any file type.
    /// </summary>
    Any,

    /// <summary>
    /// Offers PDFs only.
    /// </summary>
    Pdf,

    /// <summary>
    /// Offers PDFs and images.
    /// </summary>
    PdfOrImage,
}
