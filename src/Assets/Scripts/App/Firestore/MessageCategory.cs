/*
 * Document is an alias of File: both have the same value.
 */
namespace App
{
    public enum MessageCategory
    {
        Text, Image, File, Document = File
    }
}
