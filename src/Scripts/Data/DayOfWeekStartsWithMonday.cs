/*
 * Monday is 0 and Sunday 6, unlike System.DayOfWeek, where Sunday is 0.
 */
namespace App
{
    public enum DayOfWeekStartsWithMonday
    {
        Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday
    }
}
