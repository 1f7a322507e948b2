/*
 * Stores a number together with its Country, printed as the country code, a space and the number.
 */
using System.Text.RegularExpressions;
using Firebase.Firestore;

namespace App
{
    [FirestoreData]
    public class PhoneNumber : FirestoreDataModel
    {
        [FirestoreProperty]
        public string Value { get; set; }

        [FirestoreProperty]
        public Country Country { get; set; }

        public PhoneNumber()
        {
        }

        public PhoneNumber(string value, Country country)
        {
            Value = value;
            Country = country;
        }

        public override string ToString()
        {
            // Country must be set, or this line throws.
            return Country.CountryCode + " " + Value;
        }

        public string GetNumericalString()
        {
            // Keeps digits only. For example, "+1" with "(555) 123-4567" gives "15551234567".
            return Regex.Replace(ToString(), "[^0-9]", "");
        }
    }
}
