using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une région du focus : un groupe qui borne l'espace où le focus se déplace.
    /// </summary>
    /// <remarks>
    /// <para>L'entrée déclarée est une PRÉFÉRENCE. L'entrée livrée est la première entrée vivante : interactive
    /// et active dans la hiérarchie. Sans entrée vivante, la région passe à son repli.</para>
    /// </remarks>
    [DisallowMultipleComponent]
    public sealed class UI2RegionDeFocus : MonoBehaviour
    {
        /// <summary>Le repli s'arrête : une chaîne qui boucle ne doit pas figer la recherche du focus.</summary>
        public const int ProfondeurMaximaleDeRepli = 8;

        /// <summary>Plus fort que tout classement de page : un plan ouvert capture le focus sans aller le chercher.</summary>
        public const int PrioriteModale = 100;

        /// <summary>Tag de l'erreur journalisée quand la déclaration des régions est fautive.</summary>
        public const string DeclarationFautiveTag = "UI2_REGION_DECLARATION_FAUTIVE";

        [Tooltip("Le plus grand gagne à l'ouverture. À égalité, l'ordre de hiérarchie tranche.")]
        public int priorite;

        [Tooltip("L'entrée VOULUE. Une préférence : si elle est morte, la région résout la première entrée vivante.")]
        public Selectable premiereSelection;

        [Tooltip("La région à laquelle passer quand celle-ci n'a AUCUNE entrée vivante.")]
        public UI2RegionDeFocus repli;

        [Tooltip("La région vers laquelle « revenir » depuis celle-ci (nulle si la sortie est l'écran parent).")]
        public UI2RegionDeFocus sortieParent;

        [Tooltip("Vrai quand « revenir » depuis cette région ferme l'écran (B / Échap / geste de retour).")]
        public bool sortieVersLEcran;

        [Tooltip("Le cône (degrés autour du sens du geste) qu'un pas vers une entrée de la MÊME région doit tenir ; 0 = aucune règle.")]
        public float angleMaxDansLaRegion;

        private Selectable originePonctuelle;
        private Selectable entreePonctuelle;
        private Navigation navigationAvant;
        private readonly Dictionary<Selectable, Navigation> navigationsEnfantsAvant = new Dictionary<Selectable, Navigation>();

        [Tooltip("Facultatif : pour une proposition à plusieurs choix verticaux, seul ce dernier choix redescend vers le porteur.")]
        public Selectable derniereSelectionPonctuelle;

        [Tooltip("L'identité citée par la recette d'écran. À défaut, le nom du GameObject.")]
        public string nomRegion = string.Empty;

        [Tooltip("Les sorties directionnelles : dans tel sens, le focus peut quitter la région vers telle autre (plusieurs : leur union).")]
        public Sortie[] sorties = new Sortie[0];

        public bool OffreLeFocusDOuverture { get; set; } = true;

        /// <summary>Le nom cité de la région, ou celui du GameObject.</summary>
        public string Nom
        {
            get
            {
                // An empty nomRegion falls back to the GameObject name, just as null does.
                if (!string.IsNullOrEmpty(nomRegion))
                {
                    return nomRegion;
                }
                return gameObject.name;
            }
        }

        /// <summary>Une région est active tant qu'elle a au moins une entrée vivante.</summary>
        public bool Actif => PremiereEntreeVivante() != null;

        /// <summary>L'entrée voulue si elle vit, sinon la première entrée vivante de la hiérarchie.</summary>
        public Selectable PremiereEntreeVivante()
        {
            if (EstVivante(premiereSelection))
            {
                return premiereSelection;
            }
            // Passing false skips inactive children, and the first live one in hierarchy order
            // wins.
            Selectable[] entrees = GetComponentsInChildren<Selectable>(false);
            for (int i = 0; i < entrees.Length; i++)
            {
                if (EstVivante(entrees[i]))
                {
                    return entrees[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Résout l'entrée de la région en suivant la chaîne des replis, sans dépasser
        /// <see cref="ProfondeurMaximaleDeRepli"/> et sans boucler.
        /// </summary>
        public Selectable Resoudre()
        {
            UI2RegionDeFocus region = this;
            HashSet<UI2RegionDeFocus> visitees = new HashSet<UI2RegionDeFocus>();
            // The walk stops at a null repli, after ProfondeurMaximaleDeRepli regions (8), or on
            // the first region seen twice, whichever comes first. A chain A→B→A therefore ends at
            // the second A instead of spinning.
            for (int profondeur = 0; profondeur < ProfondeurMaximaleDeRepli && region != null; region = region.repli, profondeur++)
            {
                if (!visitees.Add(region))
                {
                    // The log names this region, where the resolution started, not the region that
                    // closed the loop.
                    Debug.LogError("[BBBUI2] " + DeclarationFautiveTag + " region=" + Nom + " detail=boucle-de-repli consequence=aucun-focus", this);
                    return null;
                }
                Selectable entree = region.PremiereEntreeVivante();
                if (entree != null)
                {
                    return entree;
                }
            }
            return null;
        }

        /// <summary>La région où « revenir » mène, ou nulle quand revenir ferme l'écran.</summary>
        public UI2RegionDeFocus SortieDeRetour()
        {
            // sortieVersLEcran takes precedence: when it is set, sortieParent is ignored and null
            // means the screen closes.
            if (!sortieVersLEcran)
            {
                return sortieParent;
            }
            return null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AccrocherAuRattrapageDuLegacy()
        {
            // This runs after the first scene loads and installs the resolver that UIManager calls
            // through EntreeDeRegionDeFocus.
            UIManager.EntreeDeRegionDeFocus = new Func<GameObject, GameObject>(EntreeDeLaRegionQuiPorte);
        }

        /// <summary>L'entrée résolue de la région active qui porte <paramref name="objet"/>, ou nulle.</summary>
        public static GameObject EntreeDeLaRegionQuiPorte(GameObject objet)
        {
            if (objet == null)
            {
                return null;
            }
            // The lookup includes inactive parents, so a region found on a disabled object is then
            // rejected by the enabled check below.
            UI2RegionDeFocus region = objet.GetComponentInParent<UI2RegionDeFocus>(true);
            if (region == null || !region.isActiveAndEnabled)
            {
                return null;
            }
            Selectable entree = region.Resoudre();
            if (entree == null)
            {
                return null;
            }
            return entree.gameObject;
        }

        /// <summary>
        /// Branche un porteur extérieur sur la région : vers le haut, il entre dans la région ; vers le bas,
        /// les entrées de la région (ou seulement <see cref="derniereSelectionPonctuelle"/>) redescendent vers lui.
        /// </summary>
        public void RelierDepuis(Selectable origine)
        {
            // An origin inside this region is ignored. Its up link would otherwise point back into
            // the region it already belongs to.
            if (origine != null && origine.transform.IsChildOf(transform))
            {
                return;
            }
            // Relinking the same origin is skipped only while its up link still equals
            // premiereSelection. Any other state goes on to a full unlink and relink.
            if (origine == originePonctuelle && origine != null)
            {
                if (origine.navigation.selectOnUp == premiereSelection)
                {
                    return;
                }
            }
            // The entry is resolved before the previous link is undone. The unlink below restores
            // the old origin's navigation and clears the children's down links.
            Selectable entree = PremiereEntreeVivante();
            DelierEntreePonctuelle();
            // A dead origin or a region with no live entry leaves everything unlinked. No stale
            // half-link stays behind.
            if (!EstVivante(origine) || entree == null)
            {
                return;
            }
            originePonctuelle = origine;
            entreePonctuelle = entree;
            // The origin's navigation is saved before any change so that DelierEntreePonctuelle
            // can put it back exactly.
            navigationAvant = origine.navigation;
            // Both the back exit and the fallback are overwritten with the origin's region. While
            // linked, going back or falling back leads to where the focus came from.
            sortieParent = UI2Focus.RegionDe(origine.gameObject);
            repli = sortieParent;
            Navigation navigation = navigationAvant;
            // In Automatic or other non-explicit modes, the current neighbours are frozen into
            // explicit links first. Switching to Explicit without this would drop down, left and
            // right navigation from the origin.
            if (navigation.mode != Navigation.Mode.Explicit)
            {
                navigation.selectOnDown = origine.FindSelectableOnDown();
                navigation.selectOnLeft = origine.FindSelectableOnLeft();
                navigation.selectOnRight = origine.FindSelectableOnRight();
            }
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnUp = entree;
            origine.navigation = navigation;
            foreach (Selectable enfant in GetComponentsInChildren<Selectable>(false))
            {
                // With no derniereSelectionPonctuelle, every active child sends down to the
                // origin. With one set, only that choice does, so the other vertical choices keep
                // moving between themselves.
                if (derniereSelectionPonctuelle == null || enfant == derniereSelectionPonctuelle)
                {
                    Navigation navigationEnfant = enfant.navigation;
                    navigationsEnfantsAvant[enfant] = navigationEnfant;
                    if (navigationEnfant.mode != Navigation.Mode.Explicit)
                    {
                        navigationEnfant.selectOnUp = enfant.FindSelectableOnUp();
                        navigationEnfant.selectOnLeft = enfant.FindSelectableOnLeft();
                        navigationEnfant.selectOnRight = enfant.FindSelectableOnRight();
                    }
                    navigationEnfant.mode = Navigation.Mode.Explicit;
                    navigationEnfant.selectOnDown = origine;
                    enfant.navigation = navigationEnfant;
                }
            }
        }

        /// <summary>Défait le branchement posé par <see cref="RelierDepuis"/>.</summary>
        public void DelierEntreePonctuelle()
        {
            if (originePonctuelle != null)
            {
                // The saved navigation is restored only if the up link is still the one this
                // region set. If something else has rewired the origin since, that change is kept.
                if (originePonctuelle.navigation.selectOnUp == entreePonctuelle)
                {
                    originePonctuelle.navigation = navigationAvant;
                }
            }
            if (originePonctuelle != null)
            {
                // Inactive children are included here, unlike the linking step. A child
                // deactivated after linking still loses its down link to the origin.
                foreach (Selectable enfant in GetComponentsInChildren<Selectable>(true))
                {
                    Navigation navigation = enfant.navigation;
                    if (navigation.selectOnDown == originePonctuelle)
                    {
                        // The down link is undone only where it points at this origin, by putting
                        // back the saved navigation when there is one. Other explicit targets stay untouched.
                        Navigation sauvegardee;
                        if (navigationsEnfantsAvant.TryGetValue(enfant, out sauvegardee))
                        {
                            navigation = sauvegardee;
                        }
                        else
                        {
                            navigation.selectOnDown = null;
                        }
                        enfant.navigation = navigation;
                    }
                }
            }
            originePonctuelle = null;
            entreePonctuelle = null;
            navigationsEnfantsAvant.Clear();
        }

        /// <summary>
        /// Rend le focus au porteur, ou à la région parente, quand il se trouve encore dans cette région.
        /// </summary>
        public void RendreLeFocusPonctuel()
        {
            EventSystem systeme = EventSystem.current;
            // Nothing happens unless the current selection lies inside this region. Focus that is
            // elsewhere is never taken away.
            if (systeme == null || systeme.currentSelectedGameObject == null || !systeme.currentSelectedGameObject.transform.IsChildOf(transform))
            {
                return;
            }
            // The origin is preferred while it is live. Otherwise the parent region's resolved
            // entry is used, or null when there is neither.
            Selectable cible = EstVivante(originePonctuelle) ? originePonctuelle : (sortieParent != null ? sortieParent.Resoudre() : null);
            // A target inside this region would leave the focus where it is. It is replaced by
            // null, which clears the selection.
            if (cible != null && cible.transform.IsChildOf(transform))
            {
                cible = null;
            }
            // DebutDeRestitution and FinDeRestitution always come in pairs. The finally block
            // closes the pair even when SetSelectedGameObject throws.
            UI2Focus.DebutDeRestitution();
            try
            {
                systeme.SetSelectedGameObject(cible != null ? cible.gameObject : null);
            }
            finally
            {
                UI2Focus.FinDeRestitution();
            }
        }

        private void OnDisable()
        {
            // A disabled region undoes its link so the outside origin does not keep an up link
            // into controls that can no longer be reached.
            DelierEntreePonctuelle();
        }

        private static bool EstVivante(Selectable entree)
        {
            // An entry counts as live only when it is interactable and active in the hierarchy. A
            // disabled parent makes it dead.
            return entree != null && entree.interactable && entree.gameObject.activeInHierarchy;
        }

        [Serializable]
        public struct Sortie
        {
            public Direction direction;
            public UI2RegionDeFocus region;
            public bool parLEntree;

            public Sortie(Direction direction, UI2RegionDeFocus region, bool parLEntree = false)
            {
                this.direction = direction;
                this.region = region;
                this.parLEntree = parLEntree;
            }
        }

        public enum Direction
        {
            Gauche = 0,
            Droite = 1,
            Haut = 2,
            Bas = 3,
        }
    }

    /// <summary>
    /// Le registre des liaisons d'un écran : les abonnements qu'il pose et retire, et les suivis qu'il arrête.
    /// </summary>
    public sealed class UI2RegistreDeLiens
    {
        /// <summary>Tag de l'erreur journalisée quand une liaison échoue.</summary>
        public const string EchecTag = "UI2_LIEN_ECHEC";

        /// <summary>Nom de l'écran, qui tombe dans le message d'erreur.</summary>
        public string Proprietaire { get; set; }

        /// <summary>Combien de liaisons l'écran a inscrites — armées ou non.</summary>
        public int Liaisons => liaisons.Count;

        /// <summary>Combien sont en place pour le moment.</summary>
        public int LiaisonsArmees
        {
            get
            {
                int compte = 0;
                for (int i = 0; i < liaisons.Count; i++)
                {
                    if (liaisons[i].armee)
                    {
                        compte++;
                    }
                }
                return compte;
            }
        }

        public int Ephemeres
        {
            get
            {
                int compte = 0;
                // Le nombre dit ce que les arrêts feront encore, pas ce qui subsiste en mémoire.
                for (int i = 0; i < ephemeres.Count; i++)
                {
                    if (EstVivant(ephemeres[i]))
                    {
                        compte++;
                    }
                }
                return compte;
            }
        }

        /// <summary>
        /// Le total de raccords en vigueur.
        /// </summary>
        public int Compte => LiaisonsArmees + Ephemeres;

        /// <summary>
        /// Accroche une liaison. <paramref name="lier"/> fonctionne aussi sur un objet inactif, car l'écran s'ouvre souvent désactivé.
        /// </summary>
        public void Ajouter(string nom, Action lier, Action delier)
        {
            // A link missing either half is logged and never registered, so Liaisons does not
            // count it.
            if (lier == null || delier == null)
            {
                Journaliser(nom, "inscription", "lier ou delier est nul");
                return;
            }
            Liaison liaison = new Liaison();
            liaison.nom = nom;
            liaison.lier = lier;
            liaison.delier = delier;
            liaison.armee = false;
            liaisons.Add(liaison);
            // Armée aussitôt ; si la pose échoue, la liaison reste inscrite
            // et désarmée, et Relier la retentera.
            Armer(liaison);
        }

        /// <summary>
        /// Suit quelque chose dont la durée de vie est propre. À l'arrêt, tous les suivis encore vivants sont arrêtés.
        /// </summary>
        public void Suivre(string nom, Func<bool> vivant, Action arreter)
        {
            if (arreter == null)
            {
                Journaliser(nom, "suivi", "arreter est nul");
                return;
            }
            Ephemere ephemere = new Ephemere();
            ephemere.nom = nom;
            ephemere.vivant = vivant;
            ephemere.arreter = arreter;
            ephemeres.Add(ephemere);
        }

        public void Delier()
        {
            // Links are removed in the reverse of their registration order, so a later link that
            // relies on an earlier one goes first.
            for (int i = liaisons.Count - 1; i >= 0; i--)
            {
                Desarmer(liaisons[i]);
            }
            ArreterLesEphemeres();
        }

        public void Relier()
        {
            for (int i = 0; i < liaisons.Count; i++)
            {
                Armer(liaisons[i]);
            }
        }

        /// <summary>À la fermeture : l'écran meurt et ses raccords partent avec lui.</summary>
        public void Vider()
        {
            // Vider unlinks and stops first, then forgets everything, so nothing stays attached
            // once the screen is gone.
            Delier();
            liaisons.Clear();
            ephemeres.Clear();
        }

        private void ArreterLesEphemeres()
        {
            // Trackers are stopped in reverse order, and an exception from one stop does not keep
            // the others from running.
            for (int i = ephemeres.Count - 1; i >= 0; i--)
            {
                Ephemere ephemere = ephemeres[i];
                if (!EstVivant(ephemere))
                {
                    continue;
                }
                try
                {
                    ephemere.arreter();
                }
                catch (Exception ex)
                {
                    Journaliser(ephemere.nom, "arret", ex.GetType().Name + " : " + ex.Message);
                }
            }
            // Every tracker is dropped after the stops, live or not. Relier does not restore
            // trackers; they must be registered again.
            ephemeres.Clear();
        }

        /// <summary>
        /// Pose une liaison — sauf si elle y est déjà
        /// </summary>
        private void Armer(Liaison liaison)
        {
            if (liaison.armee)
            {
                return;
            }
            try
            {
                liaison.lier();
                // The flag is set only after lier returns. A throwing lier leaves the link
                // disarmed, and Relier will call it again.
                liaison.armee = true;
            }
            catch (Exception ex)
            {
                Journaliser(liaison.nom, "pose", ex.GetType().Name + " : " + ex.Message);
            }
        }

        /// <summary>Retire une liaison — sauf si elle n'y est pas, ou déjà plus.</summary>
        private void Desarmer(Liaison liaison)
        {
            if (!liaison.armee)
            {
                return;
            }
            // The flag is cleared before delier runs. A throwing delier is logged once and is not
            // retried on the next Delier.
            liaison.armee = false;
            try
            {
                liaison.delier();
            }
            catch (Exception ex)
            {
                Journaliser(liaison.nom, "depose", ex.GetType().Name + " : " + ex.Message);
            }
        }

        /// <summary>Un suivi sans test de vie est toujours vivant : il dure jusqu'à son arrêt explicite.</summary>
        private static bool EstVivant(Ephemere ephemere)
        {
            if (ephemere.vivant == null)
            {
                return true;
            }
            try
            {
                return ephemere.vivant();
            }
            catch (Exception)
            {
                // A liveness test that throws counts as alive, so the stop is still attempted
                // rather than silently skipped.
                return true;
            }
        }

        /// <summary>
        /// Le nom de l'écran qui porte la liaison, dans le message.
        /// </summary>
        private void Journaliser(string nom, string geste, string detail)
        {
            Debug.LogError("[BBBUI2] " + EchecTag + " ecran=" + (string.IsNullOrEmpty(Proprietaire) ? "?" : Proprietaire)
                + " lien=" + (string.IsNullOrEmpty(nom) ? "?" : nom) + " geste=" + geste + " detail=" + detail
                + " consequence=le-registre-continue-sans-ce-lien");
        }

        private readonly List<Liaison> liaisons = new List<Liaison>();
        private readonly List<Ephemere> ephemeres = new List<Ephemere>();

        private sealed class Liaison
        {
            public string nom;
            public Action lier;
            public Action delier;
            public bool armee;
        }

        private sealed class Ephemere
        {
            public string nom;
            public Func<bool> vivant;
            public Action arreter;
        }
    }
}
