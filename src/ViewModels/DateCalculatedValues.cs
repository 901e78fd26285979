/*
 * Relative date choices. The JsonStringEnumConverter writes them to JSON by name rather than
 * number, e.g. Yesterday is written as "Yesterday" instead of 1.
 */
using System.Text.Json.Serialization;

namespace Talrenia.TelerikReporting.ViewModels
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum DateCalculatedValues
    {
        Today = 0,
        Yesterday = 1,
        FirstDayOfThisWeek = 2,
        LastDayOfThisWeek = 3,
        FirstDayOfLastWeek = 4,
        LastDayOfLastWeek = 5,
        FirstDayOfThisMonth = 6,
        LastDayOfThisMonth = 7,
        FirstDayOfLastMonth = 8,
        LastDayOfLastMonth = 9,
        FirstDayOfThisYear = 10,
        LastDayOfThisYear = 11,
        FirstDayOfLastYear = 12,
        LastDayOfLastYear = 13
    }
}
