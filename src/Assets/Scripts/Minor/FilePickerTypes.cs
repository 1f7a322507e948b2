/*
 * Choices of what kind of file a picker offers.
 */
namespace App
{
    public enum FilePickerTypes
    {
        Image, Video, Extension, FileType
    }
}
