/*
 * Turns ProjectCTA values into display text: a generic spaced form built from the enum names, plus
 * fixed customer-facing and sales-facing labels.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace App
{
    public static class ProjectCTAExtension
    {
        public static string ToSpacedString(this ProjectCTA value) => 
            string.Join(", ", value.ToString()
                .Split(',')
                .Select(v => v.Trim())
                .Select(v =>
                {
                    // A space goes before every capital except the first, then everything is
                    // lower-cased and the first letter raised again: RequestQuote becomes Request
                    // Quote, then request quote, then Request quote; text holding several names,
                    // as RequestQuote, RequestEstimate, becomes Request quote, Request estimate.
                    string spaced = Regex.Replace(v, "(?<!^)([A-Z])", " $1").ToLower();
                    return char.ToUpper(spaced[0]) + spaced.Substring(1);
                }));

        /// <summary>
        /// NoCallToAction maps to an empty label, and any value not listed, such as a combination
        /// of names, throws ArgumentOutOfRangeException.
        /// </summary>
        public static string ToCustomerProjectLabel(this ProjectCTA value) => value switch
        {
            ProjectCTA.NoCallToAction => "",
            ProjectCTA.RequestQuote => "Request a quote",
            ProjectCTA.RequestEstimate => "Request an estimate",
            ProjectCTA.RequestInformation => "Request information",
            ProjectCTA.RequestDocument => "Request document",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null)
        };
        
        public static string ToSalesProjectLabel(this ProjectCTA value) => value switch
        {
            ProjectCTA.NoCallToAction => "",
            ProjectCTA.RequestQuote => "Start quoting process",
            ProjectCTA.RequestEstimate => "Start estimating process",
            ProjectCTA.RequestInformation => "Provide information",
            ProjectCTA.RequestDocument => "Send document",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null)
        };
    }
}
