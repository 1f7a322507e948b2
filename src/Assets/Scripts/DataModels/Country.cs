/*
 * Firestore model for a country with its display name, three-letter code and dialling prefix, plus
 * a fixed list of supported countries. GetSupportedCountries builds a new list on every call. The
 * two index helpers map between a country and its position in that list. When no match exists,
 * they log an error and fall back to the United States entry.
 */
using System;
using System.Collections.Generic;
using Firebase.Firestore;
using UnityEngine;

namespace App
{
    [FirestoreData]
    public class Country : FirestoreDataModel
    {
        [FirestoreProperty]
        public string DisplayName { get; set; }

        [FirestoreProperty]
        public string ISOCodeAlpha3 { get; set; }

        [FirestoreProperty]
        public string CountryCode { get; set; }

        // Parameterless constructor required by Firestore
        public Country()
        {

        }

        public Country(string displayName, string iSOCodeAlpha3, string countryCode)
        {
            DisplayName = displayName;
            CountryCode = countryCode;
            ISOCodeAlpha3 = iSOCodeAlpha3;
        }

        public int GetIndexInSupportedCountriesList()
        {
            var countries = GetSupportedCountries();
            // Matches on ISOCodeAlpha3 only, so Canada and the United States, which share "+1",
            // stay distinct. An unknown code gives -1, which falls back to 0.
            var index = countries.FindIndex(x => x.ISOCodeAlpha3 == ISOCodeAlpha3);

            if (index == -1)
            {
                Debug.LogError("Could not find the country's index in supported countries list. Returning 0");
                index = 0;
            }

            return index;
        }

        public static Country GetSupportedCountryByIndex(int index)
        {
            var countries = GetSupportedCountries();
            // For the seven-entry list, an index of -1 or 7 returns a new USA instance with the
            // same values as entry 0.
            if (index < 0 || index >= countries.Count)
            {
                Debug.LogError("Could not find the country's index in supported countries list. Returning USA.");
                return new Country("United States", "USA", "+1");
            }

            return countries[index];
        }

        /// <summary>
        /// The order matters, because the index helpers use positions in this list. Inserting or
        /// reordering entries changes the index each country maps to.
        /// </summary>
        public static List<Country> GetSupportedCountries()
        {
            var countries = new List<Country>();
            countries.Add(new Country("United States", "USA", "+1"));
            countries.Add(new Country("Canada", "CAN", "+1"));
            countries.Add(new Country("Germany", "DEU", "+49"));
            countries.Add(new Country("United Kingdom", "GBR", "+44"));
            countries.Add(new Country("Italy", "ITA", "+39"));
            countries.Add(new Country("Japan", "JPN", "+81"));
            countries.Add(new Country("Australia", "AUS", "+61"));
            return countries;
        }
    }
}
