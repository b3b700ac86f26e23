/*
 * Holds one static profiler marker per named stage of opening and closing the hubs, loading their
 * data and preparing views, so that timing code can refer to shared, already-built markers. Each
 * marker is created once, when the class is initialised, and only takes measurements inside the
 * scopes that other code opens on it. The dotted names group the markers by phase in the Unity
 * Profiler. Nesting in a capture comes from which scopes enclose which at run time, not from the
 * names.
 */
#nullable disable
using Unity.Profiling;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Marqueurs de profilage des tâches d'ouverture et de fermeture des hubs, de leurs données, de la vitrine,
    /// des passes et des titres.
    /// </summary>
    public static class UI2MarqueursDOuverture
    {
        /// <summary>
        /// The "Ouverture" markers share one name prefix, so they can be found and compared
        /// together in a capture.
        /// </summary>
        public static readonly ProfilerMarker Montrer = new ProfilerMarker("SOLVEDEX.Ouverture.Montrer");
        public static readonly ProfilerMarker Contrats = new ProfilerMarker("SOLVEDEX.Ouverture.Contrats");
        public static readonly ProfilerMarker Base = new ProfilerMarker("SOLVEDEX.Ouverture.Base");
        public static readonly ProfilerMarker Boites = new ProfilerMarker("SOLVEDEX.Ouverture.Boites");
        public static readonly ProfilerMarker Entree = new ProfilerMarker("SOLVEDEX.Ouverture.Entree");
        /// <summary>
        /// The "Hub" markers measure work on a hub itself. They sit apart from the "Ouverture"
        /// entries so a capture shows how much opening time the hub accounts for.
        /// </summary>
        public static readonly ProfilerMarker Bandeau = new ProfilerMarker("SOLVEDEX.Hub.Bandeau");
        public static readonly ProfilerMarker Capacites = new ProfilerMarker("SOLVEDEX.Hub.Capacites");
        public static readonly ProfilerMarker Donnees = new ProfilerMarker("SOLVEDEX.Hub.Donnees");
        public static readonly ProfilerMarker Abonnements = new ProfilerMarker("SOLVEDEX.Hub.Abonnements");
        public static readonly ProfilerMarker Chrome = new ProfilerMarker("SOLVEDEX.Hub.Chrome");
        /// <summary>
        /// The "Donnees" markers time the filling of content sections, separately from the hub and
        /// opening steps that may enclose them.
        /// </summary>
        public static readonly ProfilerMarker Grille = new ProfilerMarker("SOLVEDEX.Donnees.Grille");
        public static readonly ProfilerMarker Vitrine = new ProfilerMarker("SOLVEDEX.Donnees.Vitrine");
        public static readonly ProfilerMarker Rail = new ProfilerMarker("SOLVEDEX.Donnees.Rail");
        public static readonly ProfilerMarker Recompenses = new ProfilerMarker("SOLVEDEX.Donnees.Recompenses");
        /// <summary>
        /// Cacher has the "Fermeture" prefix to itself, so closing time can be read apart from
        /// opening time.
        /// </summary>
        public static readonly ProfilerMarker Cacher = new ProfilerMarker("SOLVEDEX.Fermeture.Cacher");
        /// <summary>
        /// Bascule's name has no phase segment, so it shows at the top level of the SOLVEDEX names.
        /// </summary>
        public static readonly ProfilerMarker Bascule = new ProfilerMarker("SOLVEDEX.Bascule");
        /// <summary>
        /// The three "Transition" markers share one prefix, so the steps that end a transition can
        /// be compared side by side.
        /// </summary>
        public static readonly ProfilerMarker TerminerLaSortie = new ProfilerMarker("SOLVEDEX.Transition.TerminerLaSortie");
        public static readonly ProfilerMarker EtatFinal = new ProfilerMarker("SOLVEDEX.Transition.EtatFinal");
        public static readonly ProfilerMarker Sortie = new ProfilerMarker("SOLVEDEX.Transition.Sortie");

        public static readonly ProfilerMarker PreparationDesDonnees = new ProfilerMarker("SOLVEDEX.Preparation.Donnees");
        public static readonly ProfilerMarker PreparationDeLaReserve = new ProfilerMarker("SOLVEDEX.Preparation.Reserve");
        public static readonly ProfilerMarker PreparationApresLesDonnees = new ProfilerMarker("SOLVEDEX.Preparation.ApresDonnees");
        /// <summary>
        /// These names extend "SOLVEDEX.Donnees.Rail", so they sort beside Rail. To appear as its
        /// children in a timeline, their scopes must open while a Rail scope is open.
        /// </summary>
        public static readonly ProfilerMarker RailReconstruction = new ProfilerMarker("SOLVEDEX.Donnees.Rail.Reconstruction");
        public static readonly ProfilerMarker RailPeinture = new ProfilerMarker("SOLVEDEX.Donnees.Rail.Peinture");
        public static readonly ProfilerMarker RailVitrine = new ProfilerMarker("SOLVEDEX.Donnees.Rail.Vitrine");
        public static readonly ProfilerMarker RailAllumage = new ProfilerMarker("SOLVEDEX.Donnees.Rail.Allumage");

        public static readonly ProfilerMarker PreparationDUnHub = new ProfilerMarker("SOLVEDEX.Preparation.Hub");

        public static readonly ProfilerMarker PreparationDeLAssise = new ProfilerMarker("SOLVEDEX.Preparation.Assise");

        /// <summary>Allumage de la Vitrine, découpé en jalons.</summary>
        public static readonly ProfilerMarker VitrineAllumage = new ProfilerMarker("SOLVEDEX.Vitrine.Allumage");
        /// <summary>
        /// The Vitrine stage markers share the "SOLVEDEX.Vitrine" prefix with VitrineAllumage
        /// above, so they can be read as its parts.
        /// </summary>
        public static readonly ProfilerMarker VitrineInit = new ProfilerMarker("SOLVEDEX.Vitrine.Init");
        public static readonly ProfilerMarker VitrineTenue = new ProfilerMarker("SOLVEDEX.Vitrine.Tenue");
        public static readonly ProfilerMarker VitrineFinition = new ProfilerMarker("SOLVEDEX.Vitrine.Finition");
        public static readonly ProfilerMarker VitrinePose = new ProfilerMarker("SOLVEDEX.Vitrine.Pose");

        public static readonly ProfilerMarker HubHydratation = new ProfilerMarker("SOLVEDEX.Hub.Hydratation");

        public static readonly ProfilerMarker HubParImage = new ProfilerMarker("SOLVEDEX.Hub.ParImage");

        /// <summary>
        /// The "Passe" markers share one prefix, so the passes can be compared with one another in
        /// a capture.
        /// </summary>
        public static readonly ProfilerMarker PassePoseDifferee = new ProfilerMarker("SOLVEDEX.Passe.PoseDifferee");

        public static readonly ProfilerMarker PasseTranches = new ProfilerMarker("SOLVEDEX.Passe.Tranches");

        public static readonly ProfilerMarker PasseCascade = new ProfilerMarker("SOLVEDEX.Passe.Cascade");

        /// <summary>
        /// The three "Titre" markers use one prefix, so work on titles is kept apart from the hub
        /// and data entries.
        /// </summary>
        public static readonly ProfilerMarker TitreAccueil = new ProfilerMarker("SOLVEDEX.Titre.Accueil");

        public static readonly ProfilerMarker TitreReserves = new ProfilerMarker("SOLVEDEX.Titre.Reserves");

        public static readonly ProfilerMarker TitreJit = new ProfilerMarker("SOLVEDEX.Titre.Jit");
    }
}
