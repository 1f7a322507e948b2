/*
 * Declares an AppComponent subclass whose regions are all empty, so it adds no behaviour of its
 * own.
 */
using UnityEngine;

namespace App
{
    public class DataManager : AppComponent
    {

        #region Unity Callback

        #endregion

        #region Firestore

        #endregion

        #region Cloud Functions

        #endregion

        #region Core

        #endregion

        #region Private Methods

        #endregion
    }
}
