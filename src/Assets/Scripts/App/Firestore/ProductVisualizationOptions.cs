/*
 * Two options: Static has value 0, Customizable has value 1.
 */
namespace App
{
    public enum ProductVisualizationOptions
    {
        Static, Customizable
    }
}
