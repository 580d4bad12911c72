namespace PapersPleasePlus;

/// <summary>
/// Traitement des citations (réglage ModeCitations) : Normal = jeu d'origine, SansAmende = gratuite,
/// Aucune = retirée du bureau et jamais comptée.
/// </summary>
public enum CitationMode
{
    Normal,
    SansAmende,
    Aucune,
}
