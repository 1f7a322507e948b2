namespace App
{
    // Extensions (lower case, without the dot) that the image and PDF viewer popups can open.
    public enum ViewerSupportedFileExtensions
    {
        pdf, png, jpg, jpeg
    }
}
