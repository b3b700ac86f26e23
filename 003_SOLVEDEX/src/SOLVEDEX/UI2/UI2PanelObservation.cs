/*
 * Declares the provider interfaces through which UI2 panels read shop, account, profile,
 * progression, season, ranked-season and wallet data. It also declares small hooks for opening
 * replays, supplying frames, showing a selection mark, editing settings and pausing under a cover.
 * The readers follow the Try pattern: each returns a bool and writes its result through out
 * parameters, which C# requires to be assigned even when the bool is false, so the bool must be
 * checked before the value is used.
 */
using System.Collections.Generic;
using SOLVEDEX.UI2;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public interface IReplayHistoryOpener
    {
        void OpenReplay(string historyId);
    }

    public interface IUI2BoutiqueProvider
    {
        bool TryLireArticles(out IList<UI2Boutique.Article> articles);
        bool TryLireRotation(out IList<UI2Boutique.Article> rotation);
        bool TryLireOffres(out IList<UI2Boutique.Offre> offres);
        bool TryLireProduitsDeJeton(out IList<UI2Boutique.ProduitDeJeton> produits);
    }

    public interface IUI2CadreEquipeProvider
    {
        Sprite CadreDuProfilLocal();
        Sprite CadreDuJoueurInspecte(string accountId);
    }

    public interface IUI2CompteProvider
    {
        bool TryLireCompte(out UI2CompteAppareil.DonneesCompte compte);
    }

    public interface IUI2GeometrieDesModesProvider
    {
        bool TryLireLaGeometrieDesModes(out IList<UI2GeometrieDesModes.Mode> modes);
    }

    public interface IUI2MarqueDeSelectionLocale
    {
        bool MarqueDeSelectionActive { get; }
    }

    /// <summary>
    /// Settings are handled as integer values per Ligne: Valeur reads one, Poser writes one and
    /// reports through its bool, and OptionsDe, LibelleDeLaValeur and TexteDeLecture turn values
    /// into text, the last one for a given langue.
    /// </summary>
    public interface IUI2ModeleDeReglage
    {
        int Valeur(UI2Reglages.Ligne ligne);
        bool Poser(UI2Reglages.Ligne ligne, int valeur);
        IList<string> OptionsDe(UI2Reglages.Ligne ligne);
        string LibelleDeLaValeur(UI2Reglages.Ligne ligne, int valeur);
        string TexteDeLecture(UI2Reglages.Ligne ligne, int valeur, string langue);
    }

    public interface IUI2PiluleDesSoldes
    {
        RectTransform PiluleDesSoldes { get; }
    }

    public interface IUI2PortefeuilleProvider
    {
        bool TryLirePortefeuille(out UI2Portefeuille.Donnees donnees);
    }

    public interface IUI2ProfilProvider
    {
        bool TryLirePseudo(out string pseudo);
        bool TryLireStatistiques(out UI2Profil.StatsFfa ffa, out UI2Profil.StatsSquads squads);
        bool TryLireHistorique(out IList<UI2Profil.EntreeDHistorique> historique);
    }

    public interface IUI2ProgressionProvider
    {
        bool TryLirePasse(out UI2Progression.ResumePasse passe);
        bool TryLireLEtatDeSaison(out bool aucuneSaisonEnCours, out string nomDeLaSaison);
        bool TryLireRecompense(UI2Progression.Piste piste, int palier, out UI2Progression.Recompense recompense);
        bool TryLireDefis(UI2Progression.Cadence cadence, out IList<UI2Progression.Defi> defis);
    }

    public interface IUI2SaisonClasseeProvider
    {
        bool TryLireSaisonClassee(out UI2SaisonClassee.Donnees donnees);
    }

    public interface IUI2SuspenduParLaCache
    {
        void SuspendreSousLaCache();
        void ReprendreApresLaCache();
    }

    /// <summary>
    /// There are no explicit values, so Structure, Sens and Decor are 0, 1 and 2 by declaration
    /// order, and inserting a name shifts every name after it.
    /// </summary>
    public enum UI2Classe
    {
        Structure,
        Sens,
        Decor
    }
}
