using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Les annonces de partie: une pile de lignes passagères, l'offre de victoire et l'avis
    /// d'un coup joué pour le joueur, posées sur un hôte qui a son propre `Canvas`.
    /// </summary>
    public static class UI2AnnoncesDePartie
    {
        public const string ObjectName = "UI2AnnoncesDePartieCanvas";
        public const string Tag = "UI2_ANNONCES_DE_PARTIE";

        /// <summary>
        /// Crans d'ordre de tri au-dessus du `Canvas` racine: l'avis est la dernière couche d'interface.
        /// </summary>
        public const int CransAuDessusDeLHote = 90;

        /// <summary>
        /// Lignes passagères empilées <b>au plus</b> (l'offre s'ajoute à part, voir Montrer).
        /// </summary>
        public const int PilePassagere = 3;

        /// <summary>
        /// L'hôte explicite d'un atelier — sinon on prend l'hôte persistant des annonces.
        /// </summary>
        public static RectTransform HoteDeBanc { get; set; }

        /// <summary>
        /// Les passagères partagent la pile, le placement et le sort.
        /// </summary>
        private static readonly List<UI2AnnonceDePartie> passagers = new List<UI2AnnonceDePartie>();

        /// <summary>
        /// Lignes passagères affichées en cet instant.
        /// </summary>
        public static int NombreDePassagers
        {
            get
            {
                Nettoyer();
                return passagers.Count;
            }
        }

        /// <summary>
        /// L'offre de victoire a sa propre case, hors de la pile des passagères.
        /// </summary>
        private static UI2AnnonceDePartie offre;

        /// <summary>
        /// Vrai quand l'offre occupe son rang.
        /// </summary>
        public static bool OffreAffichee => offre != null && !offre.EnSortie;

        /// <summary>
        /// L'offre affichée, s'il y en a une.
        /// </summary>
        public static UI2AnnonceDePartie Offre
        {
            get { return offre; }
        }

        /// <summary>
        /// Le coup choisi pour le joueur a son <b>propre</b> rang: ni une passagère
        /// ni l'offre.
        /// </summary>
        private static UI2AnnonceDePartie botPourToi;

        /// <summary>
        /// Vrai quand l'avis d'un coup posé au nom du joueur est à l'écran.
        /// </summary>
        public static bool BotPourToiAffiche => botPourToi != null && !botPourToi.EnSortie;

        /// <summary>
        /// L'avis du coup joué pour le joueur, s'il est affiché.
        /// </summary>
        public static UI2AnnonceDePartie BotPourToi
        {
            get { return botPourToi; }
        }

        /// <summary>
        /// Les lignes passagères affichées, de la plus ancienne à la plus récente.
        /// </summary>
        public static IList<UI2AnnonceDePartie> Passagers
        {
            get
            {
                Nettoyer();
                return passagers;
            }
        }

        /// <summary>
        /// Une annonce passagère ou persistante. L'annonce passagère disparaît seule;
        /// l'avis persistant n'a pas de minuteur.
        /// </summary>
        public static bool Montrer(UI2RetourEnPartie.Avis avis, string titre, string texte)
        {
            // The move-played-for-you notice is checked before the persistent test, so it always
            // takes its own slot even if it would also count as persistent.
            if (avis == UI2RetourEnPartie.Avis.BotJouePourToi)
            {
                return PoserLeBotPourToi(true, titre, texte);
            }
            // Persistent notices go to the offer slot and never join the transient stack, so they
            // are not counted against PilePassagere.
            if (UI2RetourEnPartie.AvisPersistant(avis))
            {
                return PoserLOffre(true, titre, texte, null, null);
            }

            // A missing host or brick drops the notice and returns false; the stack is left
            // untouched.
            var objet = Instancier();
            if (objet == null)
            {
                return false;
            }

            // Destroyed entries are pruned before adding so they do not count toward the cap and
            // push out a live notice.
            Nettoyer();
            passagers.Add(objet);
            objet.Poser(avis, titre, texte, null, null, Retirer);
            // Oldest first: with PilePassagere = 3, adding a fourth closes and removes
            // passagers[0], leaving the three newest.
            while (passagers.Count > PilePassagere)
            {
                var premier = passagers[0];
                passagers.RemoveAt(0);
                if (premier != null)
                {
                    premier.Fermer();
                }
            }

            // Recomposer runs after trimming so the closed notice gets no rank and the survivors
            // close the gap.
            Recomposer();

            Debug.Log("[BBBUI2] UI2_ANNONCES_DE_PARTIE avis=" + avis + " pile=" + passagers.Count
                + " offre=" + (OffreAffichee ? 1 : 0));
            return true;
        }

        /// <summary>
        /// L'offre de victoire. <c>active=false</c> la retire.
        /// </summary>
        public static bool PoserLOffre(bool active, string titre, string texte, string touche, string mot)
        {
            if (!active)
            {
                if (offre == null)
                {
                    return false;
                }
                // The slot is cleared before Fermer, so a Retirer callback fired from Fermer finds
                // no match and the slot cannot be cleared twice.
                var fermee = offre;
                offre = null;
                fermee.Fermer();
                Recomposer();
                Debug.Log("[BBBUI2] UI2_ANNONCES_DE_PARTIE offre=retiree");
                return true;
            }

            // Une offre en cours de sortie ne tient plus le rang de l'offre: on en pose une nouvelle.
            if (offre == null || offre.EnSortie)
            {
                offre = Instancier();
                if (offre == null)
                {
                    return false;
                }
                Debug.Log("[BBBUI2] UI2_ANNONCES_DE_PARTIE offre=posee");
            }
            // An offer already on screen is reused and only its text and key are refreshed, so
            // repeated calls never stack several offers.
            offre.Poser(
                UI2RetourEnPartie.Avis.OffreDeVictoire, titre, texte, touche, mot, Retirer);
            Recomposer();
            return true;
        }

        /// <summary>
        /// L'avis d'un coup posé au nom du joueur, <b>sur son propre rang</b>.
        /// <c>active=false</c> le retire.
        /// </summary>
        public static bool PoserLeBotPourToi(bool active, string titre, string texte)
        {
            if (!active)
            {
                if (botPourToi == null)
                {
                    return false;
                }
                // Same order as the offer: clear the field first, then close.
                var retire = botPourToi;
                botPourToi = null;
                retire.Fermer();
                Recomposer();
                Debug.Log("[BBBUI2] UI2_ANNONCES_DE_PARTIE bot-pour-toi=retire");
                return true;
            }

            if (botPourToi == null || botPourToi.EnSortie)
            {
                botPourToi = Instancier();
                if (botPourToi == null)
                {
                    return false;
                }
                Debug.Log("[BBBUI2] UI2_ANNONCES_DE_PARTIE bot-pour-toi=pose");
            }
            var avis = UI2RetourEnPartie.Avis.BotJouePourToi;
            botPourToi.Poser(avis, titre, texte, null, null, Retirer);
            Recomposer();
            return true;
        }

        /// <summary>
        /// Tout retirer: l'avis du coup joué, l'offre et toutes les passagères.
        /// </summary>
        public static void ToutFermer()
        {
            if (botPourToi != null)
            {
                var retire = botPourToi;
                botPourToi = null;
                retire.Fermer();
            }
            if (offre != null)
            {
                var offreFermee = offre;
                offre = null;
                offreFermee.Fermer();
            }
            // Walking backwards lets a Retirer callback remove an entry from passagers during
            // Fermer without skipping one; Clear then empties whatever is left.
            for (int i = passagers.Count - 1; i >= 0; i--)
            {
                if (passagers[i] != null)
                {
                    passagers[i].Fermer();
                }
            }
            // No Recomposer here because every slot is now empty.
            passagers.Clear();
        }

        /// <summary>
        /// Instancie une brique d'annonce sous l'hôte de l'atelier s'il est posé, sinon sous
        /// l'hôte persistant des annonces.
        /// </summary>
        private static UI2AnnonceDePartie Instancier()
        {
            // A workshop host, when set, takes priority, and the persistent host is then never
            // created.
            var hote = HoteDeBanc != null ? HoteDeBanc : Hote();
            if (hote == null)
            {
                Debug.LogWarning(
                    "[BBBUI2] UI2_ANNONCES_DE_PARTIE statut=aucun-hote consequence=avis-perdu");
                return null;
            }

            var modele = UI2Bricks.Load("AnnonceDePartie");
            if (modele == null)
            {
                return null;
            }

            // Passing worldPositionStays = false keeps the brick's own RectTransform layout under
            // the host.
            var instance = Object.Instantiate(modele, hote, false);
            instance.name = modele.name;
            // The brick takes the host's layer so the camera rendering the host also renders the
            // brick.
            UI2Build.SetLayerRecursively(instance, hote.gameObject.layer);
            var annonce = instance.GetComponent<UI2AnnonceDePartie>();
            if (annonce == null)
            {
                // La brique n'a pas son composant: on détruit l'instance en plus de renoncer,
                // sinon on laisse une annonce vide à l'écran.
                Debug.LogError(
                    "[BBBUI2] UI2_ANNONCES_DE_PARTIE statut=brique-sans-UI2AnnonceDePartie"
                    + " consequence=avis-detruit");
                DetruireLObjet(instance);
                return null;
            }

            return annonce;
        }

        /// <summary>
        /// L'hôte persistant des annonces, avec son propre <c>Canvas</c>, créé au premier besoin
        /// et calé sur le <c>Canvas</c> racine de l'interface s'il existe.
        /// </summary>
        private static RectTransform Hote()
        {
            if (hote != null)
            {
                return hote;
            }

            // The root canvas is found through UIManager's shakeRoot; without it the host falls
            // back to its own overlay settings.
            var calque = Singleton<UIManager>.InstanceExists && Singleton<UIManager>.Instance.shakeRoot != null
                ? Singleton<UIManager>.Instance.shakeRoot.GetComponentInParent<Canvas>()
                : null;
            var racine = calque != null ? calque.rootCanvas : null;

            canvasObjet = new GameObject(ObjectName,
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            // DontSave keeps the generated host out of saved scenes; DontDestroyOnLoad is only
            // valid while playing, so it is applied only then.
            canvasObjet.hideFlags = HideFlags.DontSave;
            if (Application.isPlaying)
            {
                Object.DontDestroyOnLoad(canvasObjet);
            }
            var couche = UI2Build.ResolveMenuLayer();
            if (couche >= 0)
            {
                canvasObjet.layer = couche;
            }

            var canevas = canvasObjet.GetComponent<Canvas>();
            var mise = canvasObjet.GetComponent<CanvasScaler>();
            if (racine != null)
            {
                canevas.renderMode = racine.renderMode;
                canevas.worldCamera = racine.worldCamera;
                canevas.planeDistance = racine.planeDistance;
                canevas.pixelPerfect = racine.pixelPerfect;
                canevas.additionalShaderChannels = racine.additionalShaderChannels;
                canevas.sortingLayerID = racine.sortingLayerID;
                // Au-dessus du canvas racine, pour que l'avis soit la dernière couche.
                canevas.sortingOrder = racine.sortingOrder + CransAuDessusDeLHote;

                // The scaler settings are copied so notices scale the same as the rest of the
                // interface.
                var misePere = racine.GetComponent<CanvasScaler>();
                if (misePere != null)
                {
                    mise.uiScaleMode = misePere.uiScaleMode;
                    mise.referenceResolution = misePere.referenceResolution;
                    mise.screenMatchMode = misePere.screenMatchMode;
                    mise.matchWidthOrHeight = misePere.matchWidthOrHeight;
                    mise.referencePixelsPerUnit = misePere.referencePixelsPerUnit;
                }
            }
            else
            {
                canevas.renderMode = RenderMode.ScreenSpaceOverlay;
                // With no root canvas, the host is ranked from sorting order 0, which gives 90.
                canevas.sortingOrder = CransAuDessusDeLHote;
                mise.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                mise.referenceResolution = UI2Build.ReferenceResolution;
                mise.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
                mise.referencePixelsPerUnit = 100f;
            }

            // Only the first call reaches this point; later calls return the cached hote.
            hote = UI2Build.CreateStretchedRect("Avis", (RectTransform)canvasObjet.transform);
            hote.gameObject.layer = canvasObjet.layer;
            return hote;
        }

        /// <summary>
        /// Une brique instanciée ratée se retire comme n'importe quel objet éphémère.
        /// </summary>
        private static void DetruireLObjet(GameObject objet)
        {
            if (Application.isPlaying)
            {
                Object.Destroy(objet);
            }
            else
            {
                Object.DestroyImmediate(objet);
            }
        }

        /// <summary>
        /// Remet tous les statiques à zéro pour les tests.
        /// </summary>
        public static void ResetForTests()
        {
            HoteDeBanc = null;
            passagers.Clear();
            offre = null;
            botPourToi = null;
            hote = null;
            if (canvasObjet != null)
            {
                // DestroyImmediate is used so the next test creates a fresh host at once.
                Object.DestroyImmediate(canvasObjet);
                canvasObjet = null;
            }
        }

        /// <summary>
        /// Une annonce sortie libère son rang, puis la pile se recompose.
        /// </summary>
        private static void Retirer(UI2AnnonceDePartie annonce)
        {
            // One callback serves all three slots; the annonce can occupy at most one of them.
            passagers.Remove(annonce);
            if (offre == annonce)
            {
                offre = null;
            }
            if (botPourToi == annonce)
            {
                botPourToi = null;
            }
            Recomposer();
        }

        /// <summary>
        /// L'ordre de la pile: le coup choisi pour le joueur, puis l'offre, puis les
        /// passagères, de la plus ancienne à la plus récente. Une annonce en sortie ne prend pas de rang.
        /// </summary>
        private static void Recomposer()
        {
            Nettoyer();
            int rang = 0;
            if (botPourToi != null && !botPourToi.EnSortie)
            {
                botPourToi.PlacerAuRang(rang++);
            }
            if (offre != null && !offre.EnSortie)
            {
                offre.PlacerAuRang(rang++);
            }
            for (int index = 0; index < passagers.Count; index++)
            {
                // A notice on its way out keeps its place in the list until Retirer runs, but it
                // gets no rank, so the others close up the gap now.
                if (!passagers[index].EnSortie)
                {
                    passagers[index].PlacerAuRang(rang++);
                }
            }
        }

        /// <summary>
        /// Retire de la pile les passagères déjà détruites.
        /// </summary>
        private static void Nettoyer()
        {
            // Unity's overloaded == treats destroyed components as null, so this also removes
            // notices destroyed outside this class.
            passagers.RemoveAll(annonce => annonce == null);
        }

        private static GameObject canvasObjet;
        private static RectTransform hote;
    }
}
