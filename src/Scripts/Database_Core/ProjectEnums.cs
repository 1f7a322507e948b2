/*
 * Call-to-action values are bit flags that combine (RequestQuote | RequestDocument is 9); status
 * and sub-status are plain values counting up from 0.
 */
using System;

namespace App
{
    [Flags]
    public enum ProjectCTA
    {
        None = 0,
        RequestQuote = 1 << 0,
        RequestEstimate = 1 << 1,
        RequestInformation = 1 << 2,
        RequestDocument = 1 << 3,
        NoCallToAction = 1 << 4
    }

    public enum ProjectStatus
    {
        InProgress, QuoteRequested, Complete
    }

    public enum ProjectSubStatus
    {
        None, AdditionalInfoRequested, Cancelled
    }
}
