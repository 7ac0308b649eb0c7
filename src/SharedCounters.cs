/*
 * Holds one static string-to-int dictionary shared by every caller; it starts null.
 */
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;

internal class SharedCounters
{
    internal static Dictionary<string, int> Counters;
}
