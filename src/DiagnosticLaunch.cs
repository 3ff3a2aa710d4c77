/*
 * Allows the diagnostic only in networkless batch mode with the -zf-clock-regression argument.
 */
using System;

namespace RenteNo;

internal static class DiagnosticLaunch
{
    internal static bool Allowed(bool batch, string[] args, bool networkPresent)
        => batch && !networkPresent && args != null && Array.IndexOf(args, "-zf-clock-regression") >= 0;
}
