/*
 * Pairs an activity with a user for a desktop activity card; the constructor only stores the two
 * values.
 */
using UnityEngine;
using UnityEngine.Events;
using App;

namespace Desktop
{
    public class DataActivityDesktop
    {
        public Activity Activity;
        public User User;

        public DataActivityDesktop(Activity activity, User user)
        {
            Activity = activity;
            User = user;
        }
    }
}
