using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le gardien de la pile où vivent les toasts. En partie, ce qui n'est pas une erreur
    /// est retenu, puis relâché au retour en menu ; une préférence éteinte le coupe.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2Toasts : MonoBehaviour
    {
        // Trois à l'écran c'est la règle, le plus vieux part quand on la dépasse.
        public const int FileMax = 3;
        /// <summary>
        /// Prefix shared by every log line of this class, so all toast states can be filtered
        /// together.
        /// </summary>
        public const string Tag = "UI2_TOASTS";

        private static UI2Toasts hote;
        private readonly List<UI2Toast> pile = new List<UI2Toast>();
        /// <summary>
        /// Static, so notices held during a match survive the host being destroyed or recreated; it
        /// empties only on release or OublierLaFile.
        /// </summary>
        private static readonly List<ToastRetenu> file = new List<ToastRetenu>();

        public enum Decision
        {
            Montrer = 0,
            Retenir = 1,
            Couper = 2,
        }

        internal struct ToastRetenu
        {
            public UI2CategorieDeToast categorie;
            public UI2Toast.Type type;
            public string titre;
            public string texte;
            public float retenuA;
            public int fois;
        }

        /// <summary>
        /// Une erreur se montre toujours ; sinon une préférence éteinte coupe, et en partie
        /// le toast est retenu.
        /// </summary>
        public static Decision Decider(UI2CategorieDeToast categorie, UI2Toast.Type type, bool enPartie, bool allumee)
        {
            // An error is never held or muted, even when its category's preference is off.
            if (type == UI2Toast.Type.Erreur) return Decision.Montrer;
            // Preference is checked before match state, so a muted notice is dropped rather than
            // held for later.
            if (!allumee) return Decision.Couper;
            if (!enPartie) return Decision.Montrer;
            return Decision.Retenir;
        }

        public static bool EnPartie => UI2MiseAJour.EstUnePhaseDePartie(NetworkMenuSessionRuntime.Phase);

        private static Decision DeciderMaintenant(UI2CategorieDeToast categorie, UI2Toast.Type type)
            => Decider(categorie, type, EnPartie, UI2PreferencesDeNotification.Allumee(categorie));

        public static bool Notifier(UI2CategorieDeToast categorie, UI2Toast.Type type, string titre, string texte = null)
        {
            Decision verdict = DeciderMaintenant(categorie, type);
            if (verdict == Decision.Retenir)
            {
                // Real time, not scaled time, so pausing or time scaling does not stretch the
                // expiry check.
                Retenir(categorie, type, titre, texte, Time.realtimeSinceStartup);
                // True means handled: a held notice is not a failure.
                return true;
            }
            if (verdict == Decision.Couper)
            {
                Debug.Log($"[BBBUI2] {Tag} statut=coupe-par-preference categorie={categorie} type={type}");
                return true;
            }
            return MontrerDeLaCategorie(categorie, type, titre, texte);
        }

        /// <summary>Le temps au-delà duquel un toast retenu ne vaut plus la peine d'être montré.</summary>
        public static float PeremptionSecondes(UI2CategorieDeToast categorie)
        {
            switch (categorie)
            {
                case UI2CategorieDeToast.Geste:
                case UI2CategorieDeToast.Systeme:
                    // Gestures and system notices go stale after 30 s; every other category keeps
                    // 600 s.
                    return 30f;
            }
            return 600f;
        }

        public static int Retenus => file.Count;

        internal static IReadOnlyList<ToastRetenu> FileRetenue => file;

        internal static void Retenir(UI2CategorieDeToast categorie, UI2Toast.Type type, string titre, string texte, float maintenant)
        {
            titre = titre ?? string.Empty;
            texte = texte ?? string.Empty;
            // Le même toast déjà retenu se fond dans le nouveau : on compte les fois.
            int fois = 1;
            // Walks backwards because matches are removed inside the loop; duplicates merge by
            // adding their counts, e.g. held twice, then once more, gives fois = 3.
            for (int i = file.Count - 1; i >= 0; i--)
            {
                var ancien = file[i];
                // Two notices are the same only when category, type, title and text all match;
                // null and empty compare equal after the lines above.
                if (ancien.categorie == categorie && ancien.type == type && ancien.titre == titre && ancien.texte == texte)
                {
                    fois += ancien.fois;
                    file.RemoveAt(i);
                }
            }
            // The merged entry goes to the end, so a repeated notice counts as newest and is the
            // last to be evicted.
            file.Add(new ToastRetenu
            {
                categorie = categorie,
                type = type,
                titre = titre,
                texte = texte,
                retenuA = maintenant,
                fois = fois,
            });
            // Evicts from the front, the oldest, until at most FileMax remain; a fourth distinct
            // notice drops the first.
            while (file.Count > FileMax)
            {
                Debug.Log($"[BBBUI2] {Tag} statut=file-pleine consequence=plus-vieux-jete categorie={file[0].categorie}");
                file.RemoveAt(0);
            }
            Debug.Log($"[BBBUI2] {Tag} statut=retenu-en-partie categorie={categorie} type={type} fois={fois} file={file.Count}");
        }

        internal static List<ToastRetenu> SortirLesFrais(float maintenant)
        {
            var frais = new List<ToastRetenu>(file.Count);
            foreach (var retenu in file)
            {
                // Exactly at the limit still counts as fresh; e.g. a gesture held 30 s ago is
                // shown, one held 31 s ago is dropped.
                if (maintenant - retenu.retenuA <= PeremptionSecondes(retenu.categorie))
                    frais.Add(retenu);
                else
                    Debug.Log($"[BBBUI2] {Tag} statut=retenu-perime consequence=jete categorie={retenu.categorie}");
            }
            // Drained every time, so stale entries are discarded and fresh ones are never released
            // twice.
            file.Clear();
            return frais;
        }

        public static void OublierLaFile()
        {
            file.Clear();
        }

        private void Update()
        {
            // Release waits for the match to end and for a menu to be on top; until then the queue
            // stays and is checked again next frame.
            if (file.Count == 0 || EnPartie || UI2Menus.SommetQuiReste() == null) return;
            RelacherLaFile();
        }

        private void RelacherLaFile()
        {
            foreach (var retenu in SortirLesFrais(Time.realtimeSinceStartup))
            {
                // Empty strings turn back into null here, undoing the normalisation applied when
                // the notice was held.
                Lancer(AttendreLaPilePuisPoserDeLaCategorie(
                    retenu.categorie,
                    retenu.type,
                    retenu.titre.Length > 0 ? retenu.titre : null,
                    retenu.texte.Length > 0 ? retenu.texte : null,
                    null));
            }
        }

        /// <summary>Les toasts encore vivants, du plus vieux au plus récent : pour les yeux.</summary>
        public IReadOnlyList<UI2Toast> Pile => pile;

        /// <summary>
        /// The last instance to wake becomes the host; a stale one does not clear a newer host when
        /// destroyed.
        /// </summary>
        private void Awake() { hote = this; }
        private void OnDestroy() { if (hote == this) hote = null; }
        public static UI2Toasts Hote => hote;

        public static bool Succes(string titre, string texte = null)
            => Notifier(UI2CategorieDeToast.Geste, UI2Toast.Type.Succes, titre, texte);

        public static bool Info(string titre, string texte = null)
            => Notifier(UI2CategorieDeToast.Geste, UI2Toast.Type.Info, titre, texte);

        /// <summary>
        /// Errors bypass Notifier, so they are never held, but they still need a host and a menu.
        /// </summary>
        public static bool Erreur(string titre, string texte = null)
            => Montrer(UI2Toast.Type.Erreur, titre, texte);

        /// <summary>La clé du libellé du toast de manette connectée.</summary>
        public const string TermeManetteConnectee = "ui2_manette_connectee";

        /// <summary>
        /// Annonce une manette branchée ; si la préférence Système est éteinte, rien ne
        /// monte mais l'annonce compte comme faite.
        /// </summary>
        public static bool AnnoncerLaManetteConnectee()
        {
            if (hote == null) return false;
            // With Systeme muted, nothing is shown but true is returned, so the caller does not
            // try again.
            if (!UI2PreferencesDeNotification.Allumee(UI2CategorieDeToast.Systeme)) return true;
            return MontrerDeLaCategorie(
                UI2CategorieDeToast.Systeme,
                UI2Toast.Type.Info,
                UI2Strings.Resolve(TermeManetteConnectee, UI2Strings.CurrentLanguageCode(), "Controller connected"));
        }

        /// <summary>
        /// Attend que le sommet de la pile des menus se pose avant de montrer le toast.
        /// </summary>
        public static bool MontrerQuandLaPileSePose(UI2Toast.Type type, string titre, string texte = null)
            => MontrerQuandLaPileSePose(UI2CategorieDeToast.Geste, type, titre, texte);

        public static bool MontrerQuandLaPileSePose(UI2CategorieDeToast categorie, UI2Toast.Type type, string titre, string texte = null)
        {
            if (hote == null)
            {
                Debug.LogWarning($"[BBBUI2] {Tag} statut=aucun-hote consequence=toast-perdu type={type}");
                return false;
            }
            // A notice that would be held or muted goes through Notifier right away, without
            // waiting for the stack.
            if (DeciderMaintenant(categorie, type) != Decision.Montrer) return Notifier(categorie, type, titre, texte);
            return Lancer(hote.AttendreLaPilePuisPoserDeLaCategorie(categorie, type, titre, texte, null));
        }

        /// <summary>
        /// Comme MontrerQuandLaPileSePose, mais rend compte au rappel : vrai seulement quand
        /// le toast est vraiment monté, faux s'il a dû être coupé ou n'a trouvé nulle part
        /// où être posé.
        /// </summary>
        public static bool PoserQuandLaPileSePose(
            UI2Toast.Type type,
            string titre,
            string texte,
            System.Action<bool> rappel)
        {
            if (hote == null)
            {
                Debug.LogWarning($"[BBBUI2] {Tag} statut=aucun-hote consequence=toast-perdu type={type}");
                return false;
            }
            // Unlike MontrerQuandLaPileSePose, the decision is made only after the wait, so the
            // callback reports the real outcome.
            return Lancer(hote.AttendreLaPilePuisPoserDeLaCategorie(UI2CategorieDeToast.Geste, type, titre, texte, rappel));
        }

        // Le banc de dev peut reprendre la main sur le lancement des séquences.
        private static bool Lancer(System.Collections.IEnumerator sequence)
        {
            // The dev bench launcher is used only while dev mode is on; otherwise sequences run as
            // coroutines on the host.
            var lanceur = LanceurDeSequenceDeBanc;
            if (lanceur != null && UI2Dev.IsEnabled)
            {
                lanceur(sequence);
                return true;
            }
            hote.StartCoroutine(sequence);
            return true;
        }

        public static System.Action<System.Collections.IEnumerator> LanceurDeSequenceDeBanc { get; set; }

        /// <summary>Le nombre maximal d'images attendues pour que la pile se pose.</summary>
        public static int FramesDAttenteDePile = 10;

        internal System.Collections.IEnumerator AttendreLaPilePuisMontrer(
            UI2Toast.Type type,
            string titre,
            string texte)
        {
            return AttendreLaPilePuisPoserDeLaCategorie(UI2CategorieDeToast.Geste, type, titre, texte, null);
        }

        internal System.Collections.IEnumerator AttendreLaPilePuisPoser(
            UI2Toast.Type type,
            string titre,
            string texte,
            System.Action<bool> rappel)
        {
            return AttendreLaPilePuisPoserDeLaCategorie(UI2CategorieDeToast.Geste, type, titre, texte, rappel);
        }

        internal System.Collections.IEnumerator AttendreLaPilePuisPoserDeLaCategorie(
            UI2CategorieDeToast categorie,
            UI2Toast.Type type,
            string titre,
            string texte,
            System.Action<bool> rappel)
        {
            // Les images laissées à la pile avant de lire le sommet : on s'arrête dès que
            // le même sommet revient deux fois de suite.
            UI2MenuBase precedent = UI2Menus.SommetQuiReste();
            // Stops once the same non-null top is seen on two frames in a row, or after
            // FramesDAttenteDePile frames at most; the notice is shown in either case.
            for (int frame = 0; frame < FramesDAttenteDePile; frame++)
            {
                // Yields before the first read, so at least one frame always passes.
                yield return null;
                var sommet = UI2Menus.SommetQuiReste();
                if (sommet != null && sommet == precedent) break;
                precedent = sommet;
            }
            // Montré quand la pile est posée.
            bool montre = rappel != null
                ? MontrerDeLaCategorie(categorie, type, titre, texte)
                : Notifier(categorie, type, titre, texte);
            rappel?.Invoke(montre);
        }


        // Hôte fixé à l'appel s'il est donné, sinon celui du sommet de la pile.
        public static bool Montrer(UI2Toast.Type type, string titre, string texte = null, RectTransform hoteDemande = null)
            => MontrerDeLaCategorie(UI2CategorieDeToast.Geste, type, titre, texte, hoteDemande);

        public static bool MontrerDeLaCategorie(
            UI2CategorieDeToast categorie,
            UI2Toast.Type type,
            string titre,
            string texte = null,
            RectTransform hoteDemande = null)
        {
            Decision verdict = DeciderMaintenant(categorie, type);
            if (verdict != Decision.Montrer)
            {
                // Reports false, unlike Notifier, so callers can tell the notice did not go up.
                Debug.Log($"[BBBUI2] {Tag} statut={(verdict == Decision.Couper ? "coupe-par-preference" : "refuse-en-partie")} categorie={categorie} type={type}");
                return false;
            }
            if (hote == null)
            {
                Debug.LogWarning($"[BBBUI2] {Tag} statut=aucun-hote consequence=toast-perdu type={type}");
                return false;
            }
            return hote.Empiler(type, titre, texte, hoteDemande);
        }

        private bool Empiler(UI2Toast.Type type, string titre, string texte, RectTransform hoteDemande)
        {
            // A host given by the caller wins over the top menu's toast host.
            RectTransform sommet = hoteDemande;
            if (sommet == null)
            {
                UI2MenuBase dessous = UI2Menus.SommetQuiReste();
                sommet = dessous != null ? dessous.HoteDesToasts : null;
            }
            if (sommet == null)
            {
                Debug.LogWarning($"[BBBUI2] {Tag} statut=aucun-sommet consequence=toast-perdu type={type}");
                return false;
            }
            var gabarit = UI2Bricks.Load("Toast");
            if (gabarit == null) return false;

            // Ceux d'un autre sommet se ferment avant d'en mettre un nouveau.
            for (int i = pile.Count - 1; i >= 0; i--)
            {
                if (pile[i] == null) { pile.RemoveAt(i); continue; }
                // Notices parented to another top menu are closed, so one stack never spans two
                // menus.
                if (pile[i].transform.parent != sommet) pile[i].Fermer();
            }

            var go = Object.Instantiate(gabarit, sommet);
            go.name = gabarit.name;
            AlignerLeLayer(go, sommet.gameObject.layer);
            // A failure to apply strings is logged but the toast is still shown.
            try { UI2Strings.Apply(go); }
            catch (System.Exception ex) { Debug.LogWarning($"[BBBUI2] {Tag} statut=libelles-refuses cause={ex.GetType().Name}"); }

            var toast = go.GetComponent<UI2Toast>();
            if (toast == null)
            {
                Debug.LogError($"[BBBUI2] {Tag} statut=brique-sans-UI2Toast consequence=toast-detruit");
                Object.Destroy(go);
                return false;
            }
            pile.Add(toast);
            // Compact seulement où on le demande.
            toast.PoserLesCorps(UI2VarianteCompacte.EstUneVariante(sommet));
            toast.Poser(type, titre, texte, Retirer);
            UI2Sons.Toast(type);

            // Trims down to FileMax by closing the oldest; null entries are removed without
            // counting.
            while (pile.Count > FileMax)
            {
                var plusVieux = pile[0];
                if (plusVieux == null)
                {
                    pile.RemoveAt(0);
                    continue;
                }
                // Stops if the oldest is already leaving: it will call Retirer itself, and closing
                // it again could loop.
                if (plusVieux.EnSortie) break;
                plusVieux.Fermer();
                // If Fermer did not remove it at once, stop here to avoid spinning on the same
                // entry.
                if (pile.Count > 0 && pile[0] == plusVieux) break;
            }

            Recomposer();
            Debug.Log($"[BBBUI2] {Tag} type={type} pile={pile.Count} hote={sommet.name}");
            return true;
        }

        private void Retirer(UI2Toast toast)
        {
            pile.Remove(toast);
            Recomposer();
        }

        // La pile se range sous le HUD quand elle est dans le hub ; hors du hub elle
        // tombe au centre.
        private void Recomposer()
        {
            var encore = new List<UI2Toast>(pile.Count);
            for (int i = 0; i < pile.Count; i++)
                if (pile[i] != null && !pile[i].EnSortie) encore.Add(pile[i]);

            var places = new Vector2[encore.Count];
            float plafond = 0f;
            for (int i = 0; i < encore.Count; i++)
            {
                places[i] = PlaceDansLeHub(encore[i]);
                // One ceiling for the whole stack: the largest clearance any toast needs.
                plafond = Mathf.Max(plafond, places[i].y);
            }

            float decalage = 0f;
            for (int i = 0; i < encore.Count; i++)
            {
                // Sous un plafond, tous reviennent au centre ; sinon chacun garde son recul.
                float centre = plafond > 0f ? 0f : places[i].x;
                // Each toast is placed below the ones above it, with a 12 px gap; the offset adds
                // up each returned height.
                decalage += encore[i].PlacerSousLaPile(centre, plafond, decalage) + 12f;
            }
        }

        /// <summary>Le monde a déplacé ce qui est derrière : on recalcule la pile.</summary>
        public static void RecomposerLaPile()
        {
            if (hote != null && hote.pile.Count > 0) hote.Recomposer();
        }

        /// <summary>
        /// La place voulue dans le hub : x le recul horizontal, y le plafond à laisser
        /// libre sous le HUD, en px.
        /// </summary>
        private static Vector2 PlaceDansLeHub(UI2Toast toast)
        {
            float decalage = DecalageSousLeHud(toast);
            var moi = toast != null ? toast.transform as RectTransform : null;
            var hote = moi != null ? moi.parent as RectTransform : null;
            var hub = hote != null ? hote.GetComponentInParent<UI2HubScreen>() : null;
            // Outside the hub only the horizontal shift applies, with no ceiling.
            if (hub == null || hote == null) return new Vector2(decalage, 0f);

            var rect = hote.rect;
            // The top reference sits 24 px below the host's upper edge.
            float ciel = rect.yMax - 24f;
            toast.LireLaPlaceDuHaut(decalage, out float place, out float hauteur);
            float angleGarde = toast.HauteurPourLaLargeur(hauteur, out bool angleFinDespote);
            var rectVoulu = new Rect(
                rect.xMin + rect.width * 0.5f + place - hauteur * 0.5f,
                ciel - angleGarde,
                hauteur,
                angleGarde);

            RectTransform voyant = hub.bandeauBoutonProfil != null
                ? hub.bandeauBoutonProfil.transform.parent as RectTransform : null;
            // Only the first two occupants count for overlap; the HUD pill counts only for the
            // lowest bottom.
            var occupants = new RectTransform[] { voyant, hub.bandeauMatchmaking, PiluleHudDe(hub) };

            // Le bas le plus bas des occupants du HUD, et si le toast touche l'un des deux
            // premiers.
            bool dansLeCielScrolle = false;
            float gardeDuPouce = float.MaxValue;
            for (int i = 0; i < occupants.Length; i++)
            {
                var o = occupants[i];
                if (o == null || !o.gameObject.activeInHierarchy) continue;
                var boite = BoiteDans(hote, o);
                gardeDuPouce = Mathf.Min(gardeDuPouce, boite.yMin);
                if (i < 2 && boite.Overlaps(rectVoulu)) dansLeCielScrolle = true;
            }
            // No active occupant, so there is nothing to clear below.
            if (gardeDuPouce == float.MaxValue) return new Vector2(decalage, 0f);
            bool pousseSousLaCarte = !angleFinDespote
                || rectVoulu.yMin < gardeDuPouce;
            if (!dansLeCielScrolle && !pousseSousLaCarte) return new Vector2(decalage, 0f);
            // Ceiling = distance from the top reference to the lowest occupant bottom + 12 px;
            // e.g. ciel 500, bottom 420 gives 92.
            return new Vector2(0f, Mathf.Max(0f, ciel - gardeDuPouce + 12f));
        }

        /// <summary>
        /// La boîte d'une pièce, dans les coordonnées locales de l'hôte.
        /// </summary>
        private static Rect BoiteDans(RectTransform hote, RectTransform piece)
        {
            var coins = new Vector3[4];
            UI2DevantLesVitrines.CoinsDeBase(piece, coins);
            var mini = new Vector2(float.MaxValue, float.MaxValue);
            var maxi = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < 4; i++)
            {
                var local = hote.InverseTransformPoint(coins[i]);
                mini = Vector2.Min(mini, local);
                maxi = Vector2.Max(maxi, local);
            }
            return Rect.MinMaxRect(mini.x, mini.y, maxi.x, maxi.y);
        }

        /// <summary>
        /// Le recul qui dégage le toast de la pilule du HUD. Sans pilule active, ou sans
        /// hôte, c'est zéro et rien ne bouge.
        /// </summary>
        private static float DecalageSousLeHud(UI2Toast toast)
        {
            var moi = toast != null ? toast.transform as RectTransform : null;
            var hote = moi != null ? moi.parent as RectTransform : null;
            // Sans hub au-dessus de l'hôte, on prend le sommet de la pile s'il en est un.
            var hub = hote != null ? hote.GetComponentInParent<UI2HubScreen>() : null;
            if (hub == null) hub = UI2Menus.SommetQuiReste() as UI2HubScreen;
            var sceau = PiluleHudDe(hub);
            // No pill, or an inactive one, means no shift.
            if (moi == null || hote == null || sceau == null || !sceau.gameObject.activeInHierarchy) return 0f;
            var coin = new Vector3[4];
            UI2DevantLesVitrines.CoinsDeBase(sceau, coin);
            float gauche = float.MaxValue;
            // Left edge of the pill in host coordinates, the minimum x of its four corners.
            for (int i = 0; i < 4; i++) gauche = Mathf.Min(gauche, hote.InverseTransformPoint(coin[i]).x);

            // Le toast garde 12 px avant l'arête gauche de la pilule, et 24 px au bord gauche.
            var rect = hote.rect;
            return DecalagePourDegager(
                rect.xMin + rect.width * 0.5f,
                moi.sizeDelta.x * 0.5f,
                gauche - 12f,
                rect.xMin + 24f);
        }

        /// <summary>
        /// Le recul vers la gauche qui dégage un toast de largeur donnée d'une borne de
        /// droite, sans passer la borne de gauche. Rien à dégager, c'est zéro.
        /// </summary>
        public static float DecalagePourDegager(float ancre, float demiLargeur, float limiteDroite, float limiteGauche)
        {
            float surDroite = ancre + demiLargeur - limiteDroite;
            // Already clear of the right limit: no shift.
            if (surDroite <= 0f) return 0f;
            float surGauche = ancre - demiLargeur - limiteGauche;
            // Shift left only as far as the left limit allows, never rightwards; e.g. 40 px over
            // on the right and 25 px spare on the left gives -25.
            return -Mathf.Max(0f, Mathf.Min(surDroite, surGauche));
        }

        // La pilule du HUD : l'ancêtre nommé PiluleHud du bandeau d'or.
        private static RectTransform PiluleHudDe(UI2HubScreen hub)
        {
            if (hub != null && hub.bandeauOr != null)
                for (Transform t = hub.bandeauOr.transform; t != null && t != hub.transform; t = t.parent)
                    if (t.name == "PiluleHud") return t as RectTransform;
            return null;
        }

        // L'enfant d'un gabarit reçoit le layer de son parent.
        private static void AlignerLeLayer(GameObject racine, int layer)
        {
            racine.layer = layer;
            var t = racine.transform;
            // Recursive, so every descendant gets the same layer as the toast's parent.
            for (int i = 0; i < t.childCount; i++) AlignerLeLayer(t.GetChild(i).gameObject, layer);
        }
    }
}
