using System.Globalization;

namespace PapersPleasePlus.Core;

/// <summary>Textes affichés en jeu : le français quand l'interface est en français, sinon l'anglais.</summary>
internal static class Lang
{
    public static string T(string fr, string en) =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr" ? fr : en;
}
