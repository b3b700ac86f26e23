using System.Collections.Generic;
using System.Reflection;
using Rewired.Integration.UnityUI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Secours de navigation clavier au moment où la sélection doit se reposer.
    ///
    /// Quand l'objet sélectionné disparaît, ou que le voisin déclaré est éteint ou absent,
    /// on propose une entrée vivante de l'écran au sommet. Rien n'intervient tant que le
    /// clavier voyage encore.
    /// </summary>
    public static class UI2NavigationDeSecours
    {
        /// Étiquette des traces : la validation la compte plutôt que de deviner.
        public const string Tag = "UI2_NAV_SECOURS";

        /// <summary>
        /// Counts every fallback actually returned, so a check can compare it against the logged
        /// tag lines.
        /// </summary>
        public static int Replis { get; private set; }

        /// <summary>
        /// Posé avant le chargement de la première scène.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Installer()
        {
            // The input module calls this hook before its own arrow navigation; a null answer
            // leaves its normal behaviour untouched.
            RewiredStandaloneInputModule.NavigationDeSecours = RepondreAuModule;
        }

        /// <summary>Contrat : null = rien à suggérer (tant que le clavier voyage, on n'y touche pas).</summary>
        public static GameObject RepondreAuModule(GameObject selection, MoveDirection sens)
        {
            UI2MenuBase ecran = UI2Menus.SommetOuvert();
            // Game overlays and waiting screens are left alone, as is any frame with no open,
            // active screen on top.
            if (ecran == null || !ecran.isActiveAndEnabled || ecran.EstUnOverlayDeJeu || ecran.EstUnEcranDAttente) return null;

            // A dead or missing selection gets the screen's entry point; the count and log only
            // happen when one was found.
            if (selection == null || !selection.activeInHierarchy)
            {
                Selectable entree = UI2NavigationDeSecours.EntreeDe(ecran);
                if (entree != null)
                {
                    Replis++;
                    Debug.Log("[BBBUI2] " + UI2NavigationDeSecours.Tag + " cas=selection-morte ecran=" + ecran.ScreenName + " cible=" + entree.name);
                }
                return entree != null ? entree.gameObject : null;
            }

            Selectable parti = selection.GetComponent<Selectable>();
            // Selections outside the top screen, or without a Selectable, are never redirected.
            if (parti == null || !selection.transform.IsChildOf(ecran.transform)) return null;

            // Geste personnel : l'objet traite lui-même ce sens, on ne le remplace pas.
            if (APorteUnGestePersonnel(selection, sens)) return null;

            Navigation navigation = parti.navigation;
            if (navigation.mode == Navigation.Mode.None) return null;

            // Explicite du premier coup : l'automatique n'est plus laissé au choix de l'EventSystem.
            if (navigation.mode != Navigation.Mode.Explicit)
            {
                // Switching to explicit writes the whole struct back, since Navigation is a value
                // type and editing the copy alone changes nothing.
                navigation.mode = Navigation.Mode.Explicit;
                parti.navigation = navigation;
            }

            Selectable choisi = Voisin(navigation, sens);
            // A live declared neighbour means normal navigation will work, so no fallback is
            // offered.
            if (UI2NavigationDeSecours.Vivante(choisi)) return null;

            Selectable repli = UI2NavigationDeSecours.VoisinResolu(parti, sens, ecran.transform);
            if (repli == null) return null;

            Replis++;
            // The case tells apart a declared but inactive neighbour from no neighbour declared at
            // all.
            Debug.Log("[BBBUI2] " + UI2NavigationDeSecours.Tag + " cas=" + (choisi != null ? "voisin-eteint" : "voisin-nul") +
                      " ecran=" + ecran.ScreenName + " depuis=" + parti.name + " sens=" + sens + " cible=" + repli.name);
            return repli.gameObject;
        }

        /// <summary>
        /// Par où l'on repart depuis une entrée : le voisin explicite s'il est vivant, sinon
        /// la chaîne des voisins explicites (seize pas au plus) jusqu'à une entrée vivante
        /// de la racine, sinon l'entrée la plus proche dans le sens demandé.
        /// </summary>
        public static Selectable VoisinResolu(Selectable depuis, MoveDirection sens, Transform racine)
        {
            if (depuis == null || racine == null) return null;
            Navigation navigation = depuis.navigation;
            if (navigation.mode == Navigation.Mode.None) return null;

            // Non-explicit modes have no declared neighbour to follow, so they go straight to the
            // nearest-entry search.
            Selectable declare = navigation.mode == Navigation.Mode.Explicit ? Voisin(navigation, sens) : null;
            if (Vivante(declare)) return declare;

            Selectable cheminant = declare;
            // The sixteen-step cap ends the walk even when explicit neighbours form a cycle of
            // inactive entries.
            for (int etape = 0; cheminant != null && !Vivante(cheminant) && etape < 16; etape++)
            {
                Navigation sur = cheminant.navigation;
                cheminant = sur.mode == Navigation.Mode.Explicit ? Voisin(sur, sens) : null;
            }
            // The chain's end is refused if it loops back to the start or lies outside the root.
            if (Vivante(cheminant) && cheminant != depuis && cheminant.transform.IsChildOf(racine))
                return cheminant;

            return PlusProche(depuis, sens, racine);
        }

        /// <summary>
        /// Par où entrer dans un écran : la sélection initiale si elle est utilisable,
        /// sinon la première entrée du contenu dans l'ordre de lecture, puis celle du
        /// chrome, puis celle des invites (« Prompt… »).
        /// </summary>
        public static Selectable EntreeDe(UI2MenuBase ecran)
        {
            if (ecran == null) return null;

            Selectable portee = ecran.initialSelection != null ? ecran.initialSelection.GetComponent<Selectable>() : null;
            // The initial selection only counts if it lies inside this screen.
            if (UI2NavigationDeSecours.Utilisable(portee) && portee.transform.IsChildOf(ecran.transform)) return portee;

            // Index 0 holds content, 1 the chrome and 2 the prompts; a name starting with "Prompt"
            // wins over chrome membership.
            Selectable[] meilleure = new Selectable[3];
            Vector3[] meilleurePosition = new Vector3[3];
            tampon.Clear();
            // Inactive objects are skipped; the shared buffer is cleared before and after so no
            // stale entry carries over.
            ecran.GetComponentsInChildren(false, tampon);
            for (int i = 0; i < tampon.Count; i++)
            {
                Selectable candidat = tampon[i];
                if (!UI2NavigationDeSecours.Utilisable(candidat)) continue;
                int classe = candidat.name.StartsWith("Prompt", System.StringComparison.Ordinal) ? 2 : DansLeChrome(candidat.transform, ecran.transform) ? 1 : 0;
                Vector3 position = ecran.transform.InverseTransformPoint(UI2NavigationDeSecours.Centre(candidat));
                // Positions are in screen-local space, so the reading order holds whatever the
                // screen's scale or offset.
                if (meilleure[classe] != null && !AvantALaLecture(position, meilleurePosition[classe])) continue;
                meilleure[classe] = candidat;
                meilleurePosition[classe] = position;
            }
            tampon.Clear();
            if (meilleure[0] != null) return meilleure[0];
            return meilleure[1] != null ? meilleure[1] : meilleure[2];
        }

        /// Nettoyage des ressorts logiciels restants : on pose l'explicite partout.
        public static int Expliciter(Component racine)
        {
            if (racine == null) return 0;
            return ExpliciterSur(racine.GetComponentsInChildren<Selectable>(true));
        }

        /// <summary>
        /// Explicite d'un ensemble amputé de ses sous-arbres exclus (p. ex. les grilles
        /// d'avatar, posées à la main).
        /// </summary>
        public static int Expliciter(Component racine, IList<Transform> exclus)
        {
            if (racine == null) return 0;
            // With no exclusions this is the same as the plain overload.
            if (exclus == null || exclus.Count == 0) return Expliciter(racine);

            List<Selectable> entrees = new List<Selectable>();
            UI2ContratsDOuverture.Relever(racine, exclus, entrees);
            return ExpliciterSur(entrees);
        }

        private static int ExpliciterSur(IList<Selectable> entrees)
        {
            int poses = 0;
            for (int i = 0; i < entrees.Count; i++)
            {
                Selectable entree = entrees[i];
                if (entree == null) continue;
                Navigation navigation = entree.navigation;
                // None is kept as is, so entries meant to be unreachable by arrows stay that way;
                // the count only covers entries changed.
                if (navigation.mode == Navigation.Mode.Explicit || navigation.mode == Navigation.Mode.None) continue;
                navigation.mode = Navigation.Mode.Explicit;
                entree.navigation = navigation;
                poses++;
            }
            return poses;
        }

        public static Selectable Voisin(Navigation navigation, MoveDirection sens)
        {
            switch (sens)
            {
                case MoveDirection.Up: return navigation.selectOnUp;
                case MoveDirection.Down: return navigation.selectOnDown;
                case MoveDirection.Left: return navigation.selectOnLeft;
                case MoveDirection.Right: return navigation.selectOnRight;
                default: return null;
            }
        }

        /// <summary>
        /// Vivante : le composant est actif et son objet l'est dans la hiérarchie.
        /// </summary>
        public static bool Vivante(Selectable entree)
        {
            return entree != null && entree.IsActive() && entree.gameObject.activeInHierarchy;
        }

        public static bool Utilisable(Selectable entree)
        {
            return Vivante(entree) && entree.IsInteractable() && entree.navigation.mode != Navigation.Mode.None;
        }

        /// <summary>
        /// Vrai quand l'objet traite lui-même le geste dans ce sens : une sortie vers une
        /// grille active, un choix à flèches à l'horizontale, un curseur ou une barre dans
        /// leur axe, un champ de saisie qui a le focus ou un Selectable qui redéfinit OnMove.
        /// </summary>
        public static bool APorteUnGestePersonnel(GameObject objet, MoveDirection sens)
        {
            if (objet == null) return false;
            bool horizontal = sens == MoveDirection.Left || sens == MoveDirection.Right;
            IMoveHandler[] gestes = objet.GetComponents<IMoveHandler>();
            for (int i = 0; i < gestes.Length; i++)
            {
                if (gestes[i] is UI2SortieVersLaGrille porte)
                {
                    // A gate to a grid only claims its own direction, and only while the grid is
                    // active.
                    if (porte.sens == sens && porte.grille != null && porte.grille.isActiveAndEnabled) return true;
                }
                else if (gestes[i] is UI2ChoixFleches)
                {
                    if (horizontal) return true;
                }
                else if (gestes[i] is Slider curseur)
                {
                    // A slider or scrollbar claims only its own axis; the other axis stays free
                    // for the fallback.
                    if ((curseur.direction == Slider.Direction.LeftToRight || curseur.direction == Slider.Direction.RightToLeft) == horizontal) return true;
                }
                else if (gestes[i] is Scrollbar barre)
                {
                    if ((barre.direction == Scrollbar.Direction.LeftToRight || barre.direction == Scrollbar.Direction.RightToLeft) == horizontal) return true;
                }
                else if (gestes[i] != null && GestePersonnel(gestes[i])) return true;
            }
            return false;
        }

        private static bool GestePersonnel(IMoveHandler seul)
        {
            // An input field claims arrows only while it has focus, so leaving it by arrow still
            // works.
            if (seul is TMPro.TMP_InputField champ) return champ.isFocused;

            System.Type type = seul.GetType();
            if (!gestesPersonnels.TryGetValue(type, out bool personnel))
            {
                // The lookup asks for the public OnMove taking AxisEventData; a type that is not a
                // Selectable counts as handling moves itself.
                MethodInfo onMove = typeof(Selectable).IsAssignableFrom(type) ? type.GetMethod("OnMove", BindingFlags.Public | BindingFlags.Instance, null, new System.Type[] { typeof(AxisEventData) }, null) : null;
                personnel = onMove == null || onMove.DeclaringType != typeof(Selectable);
                // The answer depends only on the type, so the reflection runs once per type.
                gestesPersonnels[type] = personnel;
            }
            return personnel;
        }

        public static bool APorteUnGestePersonnel(GameObject objet)
        {
            // All four directions are tested, since a grid gate claims only its exact direction
            // while the other checks depend on the axis.
            return UI2NavigationDeSecours.APorteUnGestePersonnel(objet, MoveDirection.Left) || UI2NavigationDeSecours.APorteUnGestePersonnel(objet, MoveDirection.Up)
                || UI2NavigationDeSecours.APorteUnGestePersonnel(objet, MoveDirection.Right) || UI2NavigationDeSecours.APorteUnGestePersonnel(objet, MoveDirection.Down);
        }

        // Vingt-quatre unités de tolérance : la ligne vaut encore quand les entrées sont
        // légèrement décalées en hauteur.
        private const float ToleranceDePente = 24f;

        /// <summary>
        /// Ordre de lecture : de haut en bas, puis de gauche à droite sur une même ligne.
        /// </summary>
        private static bool AvantALaLecture(Vector3 a, Vector3 b)
        {
            // Example: centres at y 100 and y 90 are within 24 units, so they share a line and the
            // smaller x comes first.
            if (Mathf.Abs(a.y - b.y) > ToleranceDePente) return a.y > b.y;
            return a.x < b.x;
        }

        // Les briques du chrome, reconnues à leur nom.
        private static readonly string[] NomsDuChrome = { "CarteProfil", "PiluleHud", "NavBasse", "BandeMatchmaking" };

        private static readonly Dictionary<System.Type, bool> gestesPersonnels = new Dictionary<System.Type, bool>();

        private static readonly List<Selectable> tampon = new List<Selectable>();

        private static bool DansLeChrome(Transform objet, Transform ecran)
        {
            // The walk stops at the screen, so chrome names above the screen never count.
            for (Transform parent = objet; parent != null && parent != ecran; parent = parent.parent)
                if (System.Array.IndexOf(NomsDuChrome, parent.name) >= 0) return true;
            return false;
        }

        private static Selectable PlusProche(Selectable depuis, MoveDirection sens, Transform racine)
        {
            Vector3 direction;
            switch (sens)
            {
                case MoveDirection.Up: direction = Vector3.up; break;
                case MoveDirection.Down: direction = Vector3.down; break;
                case MoveDirection.Left: direction = Vector3.left; break;
                case MoveDirection.Right: direction = Vector3.right; break;
                default: return null;
            }

            Transform depart = depuis.transform;
            // The direction is taken from the starting entry's rotation, then expressed in the
            // root's space, so rotated layouts still search the right way.
            Vector2 suivant = racine.InverseTransformDirection(depart.rotation * direction);
            // The search starts from the edge facing the direction, not the centre, so close
            // entries beside the start are not favoured.
            Vector2 depuisLocal = racine.InverseTransformPoint(depart.TransformPoint(PointSurLeBord(depart as RectTransform, direction)));
            Selectable meilleur = null;
            float pentePlafond = float.NegativeInfinity;

            tampon.Clear();
            racine.GetComponentsInChildren(false, tampon);
            for (int i = 0; i < tampon.Count; i++)
            {
                Selectable candidat = tampon[i];
                if (candidat == depuis || !UI2NavigationDeSecours.Utilisable(candidat)) continue;
                Vector2 vers = (Vector2)racine.InverseTransformPoint(UI2NavigationDeSecours.Centre(candidat)) - depuisLocal;
                float projete = Vector2.Dot(suivant, vers);
                // Candidates level with or behind the start edge are excluded.
                if (projete <= 0f) continue;
                // Dividing by the squared distance favours near, well-aligned entries: straight
                // ahead at 10 gives 0.1, at 20 gives 0.05.
                float pente = projete / vers.sqrMagnitude;
                if (pente > pentePlafond) { pentePlafond = pente; meilleur = candidat; }
            }
            tampon.Clear();
            return meilleur;
        }

        private static Vector3 PointSurLeBord(RectTransform boite, Vector2 direction)
        {
            if (boite == null) return Vector3.zero;
            // Scaling so the largest component is 1 lands the point on the box edge; for a
            // diagonal, on a corner.
            if (direction != Vector2.zero) direction /= Mathf.Max(Mathf.Abs(direction.x), Mathf.Abs(direction.y));
            Rect rectangle = boite.rect;
            return rectangle.center + Vector2.Scale(rectangle.size, direction * 0.5f);
        }

        private static Vector3 Centre(Selectable entree)
        {
            RectTransform boite = entree.transform as RectTransform;
            // Pivots are not always centred, so the rect centre is used rather than the transform
            // position.
            return entree.transform.TransformPoint(boite != null ? (Vector3)boite.rect.center : Vector3.zero);
        }
    }
}
