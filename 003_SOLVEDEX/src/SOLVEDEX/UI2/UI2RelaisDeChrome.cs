/*
 * Carries chrome pieces (profile, balances, nav, queue, back, social) across a screen change so
 * that pieces sitting at the same place on both screens are held in place instead of animating.
 * Relever takes a snapshot of the outgoing screen's pieces: role, box in its wrapper and root,
 * plus the nav pill's shape. TenirALEntree must then run in the same UI2Mouvement.Image frame; it
 * holds every entering piece that matches the snapshot, mirrors the hold on the snapshotted screen
 * when UI2Transitions.EstUnFantome reports it, and consumes the snapshot. TenirALaSortie works
 * without a snapshot by comparing the leaving screen with the one below it in the stack. All state
 * is static and shared.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.UI2;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2RelaisDeChrome
    {
        /// <summary>
        /// One bit per role, so a single root can carry several of them; a combined value such as
        /// Profil|Soldes only matches another root with exactly the same combination.
        /// </summary>
        [Flags]
        public enum Role
        {
            Aucun = 0,
            Profil = 1 << 0,
            Soldes = 1 << 1,
            Nav = 1 << 2,
            File = 1 << 3,
            Retour = 1 << 4,
            Social = 1 << 5
        }

        /// <summary>
        /// Largest difference, per edge and in wrapper units, that MemeBoite still treats as the
        /// same place.
        /// </summary>
        public const float Tolerance = 1.5f;
        public const string Tag = "UI2_RELAIS_CHROME";

        /// <summary>
        /// Nothing is recorded or held outside play mode unless HorsPlayPourLesBancs is set.
        /// </summary>
        private static bool RelaisArme => Application.isPlaying || HorsPlayPourLesBancs;

        /// <summary>
        /// Text summary written by the last TenirALEntree or TenirALaSortie call, with the screen,
        /// the hold count and, on entry, the roles and pill state.
        /// </summary>
        public static string DernierRelais { get; private set; }

        public static int DernieresPiecesTenues { get; private set; }

        private struct Piece
        {
            public Role role;
            public Rect boite;
            public RectTransform racine;
        }

        /// <summary>
        /// Snapshot filled by Relever and cleared by TenirALEntree, so one snapshot serves at most
        /// one entry.
        /// </summary>
        private static readonly List<Piece> releve = new List<Piece>(4);
        /// <summary>
        /// Holds placed on the snapshotted screen's pieces; each stays until
        /// RelacherLesPiecesDuFantome or a failed nav relay releases it.
        /// </summary>
        private static readonly List<TenueDuFantome> tenuesDuFantome = new List<TenueDuFantome>(6);
        private static UI2MenuBase ecranDuReleve;
        /// <summary>
        /// Frame of the last snapshot; -1 means none, and the snapshot is ignored unless this
        /// equals UI2Mouvement.Image.
        /// </summary>
        private static int imageDuReleve = -1;
        private static bool navRelevee;
        /// <summary>
        /// Pill shape from the last nav root with tabs seen by Relever; a later nav root overwrites
        /// an earlier one.
        /// </summary>
        private static bool piluleVisible;
        private static Vector2 piluleCentre;
        private static Vector2 piluleTaille;

        /// <summary>
        /// Links a hold on the snapshotted screen to the entering piece's hold, which is masked
        /// under it, and to the entering tabs forced to its active tab.
        /// </summary>
        private struct TenueDuFantome
        {
            public UI2MenuBase ecran;
            public UI2ChromeTenue tenue;
            public UI2ChromeTenue entrant;
            public UI2OngletsClair nav;
        }

        /// <summary>
        /// Resets the snapshot and records each active chrome root of the screen. Holds not made
        /// for an exit are released first, so BoiteDansLeWrapper reads a rest pose that nothing
        /// still pins.
        /// </summary>
        public static void Relever(UI2MenuBase ecran)
        {
            if (ecran == null || !RelaisArme) return;
            RectTransform wrapper = ecran.Wrapper;
            if (wrapper == null) return;

            releve.Clear();
            navRelevee = false;
            piluleVisible = false;
            imageDuReleve = UI2Mouvement.Image;
            ecranDuReleve = ecran;

            RacinesDeChrome(ecran, racines, roles);
            for (int i = 0; i < racines.Count; i++)
            {
                RectTransform racine = racines[i];
                if (!racine.gameObject.activeSelf) continue;

                UI2ChromeTenue tenu = racine.GetComponent<UI2ChromeTenue>();
                if (tenu != null && !tenu.PourLaSortie) tenu.Relacher();

                releve.Add(new Piece { role = roles[i], boite = BoiteDansLeWrapper(racine), racine = racine });

                if ((roles[i] & Role.Nav) == 0) continue;
                UI2OngletsClair onglets = OngletsDe(racine);
                if (onglets == null) continue;

                navRelevee = true;
                piluleVisible = onglets.DecrireLaPilule(wrapper, out piluleCentre, out piluleTaille);
            }
            OublierLesRacines();
        }

        /// <summary>
        /// Answers, before entry, whether any active root of the screen carrying the asked role has
        /// a twin in the current-frame snapshot; it only reads and leaves the snapshot intact.
        /// </summary>
        public static bool PieceSeraTenue(UI2MenuBase ecran, Role role)
        {
            if (ecran == null || !RelaisArme) return false;
            if (imageDuReleve != UI2Mouvement.Image || releve.Count == 0) return false;

            RacinesDeChrome(ecran, racines, roles);
            bool tenue = false;
            for (int i = 0; i < racines.Count && !tenue; i++)
            {
                // The role argument is tested bitwise here, but TrouverAuReleve still needs the
                // root's whole role value to equal the recorded one.
                tenue = (roles[i] & role) != 0
                    && racines[i].gameObject.activeSelf
                    && TrouverAuReleve(roles[i], BoiteDansLeWrapper(racines[i]));
            }
            racines.Clear();
            roles.Clear();
            return tenue;
        }

        private static void OublierLesRacines()
        {
            racines.Clear();
            roles.Clear();
            racinesDessous.Clear();
            rolesDessous.Clear();
        }

        /// <summary>
        /// Holds each entering piece that matches the snapshot and returns their count. It gives up
        /// with 0 unless the snapshot, the screen's last entry and the current frame are the same
        /// image and the screen is not a modal.
        /// </summary>
        public static int TenirALEntree(UI2MenuBase ecran)
        {
            if (ecran == null || !RelaisArme) return 0;
            if (imageDuReleve != UI2Mouvement.Image || releve.Count == 0) return 0;
            if (ecran.ImageDeLaDerniereEntree != UI2Mouvement.Image)
                return 0;
            if (UI2Transitions.EstUneModale(ecran)) return 0;

            RectTransform wrapper = ecran.Wrapper;
            if (wrapper == null) return 0;

            // Boxes are read from rest poses, so the hold is anchored on the content's nominal
            // position when UI2Transitions gives one, else on the wrapper's current position.
            if (!UI2Transitions.PoseNominaleDuContenu(ecran, out Vector2 nominale))
                nominale = wrapper.anchoredPosition;

            RacinesDeChrome(ecran, racines, roles);
            int tenues = 0;
            Role rolesPoses = Role.Aucun;
            for (int i = 0; i < racines.Count; i++)
            {
                RectTransform racine = racines[i];
                // Inactive roots get -1 and are skipped; for the others j points to the recorded
                // piece with the same role and box.
                int j = racine.gameObject.activeSelf ? IndiceAuReleve(roles[i], BoiteDansLeWrapper(racine)) : -1;
                if (j < 0) continue;

                UI2ChromeTenue signal = UI2ChromeTenue.Tenir(racine, wrapper, nominale, ecran, pourLaSortie: false);
                if (signal == null) continue;

                // The twin on the snapshotted screen is held too, giving an index into
                // tenuesDuFantome, or -1 when that screen is not a ghost or the hold fails.
                int indiceFantome = TenirSurLeFantome(releve[j].racine, ecran);
                tenues++;
                rolesPoses |= roles[i];

                UI2OngletsClair ongletsEntrant = null;
                if ((roles[i] & Role.Nav) != 0 && navRelevee)
                {
                    UI2OngletsClair onglets = OngletsDe(racine);
                    if (onglets != null)
                    {
                        // The entering tabs start from the snapshotted pill so the pill slides on
                        // from where it was.
                        onglets.PartirDe(piluleCentre, piluleTaille, piluleVisible, wrapper);
                        ongletsEntrant = indiceFantome >= 0 ? OngletsDe(releve[j].racine) : null;
                        /* Meme structure, meme recadrage dans le repere de l'ecran : l'entrant
                           prolonge le geste au lieu de repartir de ses reperes poses. */
                        if (ongletsEntrant != null && ongletsEntrant.NombreDOnglets == onglets.NombreDOnglets)
                        {
                            ongletsEntrant.PartirDe(piluleCentre, piluleTaille, piluleVisible,
                                ecranDuReleve.Wrapper);
                            ongletsEntrant.ImposerLActif(onglets.IndiceDeLOngletActif());
                        }
                        else if (indiceFantome >= 0)
                        {
                            /* Pas d'onglets jumeaux en face : le geste ne se relaie pas. Le semblant
                               d'en dessous retombe, sa vraie pilule reste en place. */
                            RelacherUneTenueDuFantome(indiceFantome);
                            indiceFantome = -1;
                            ongletsEntrant = null;
                        }
                    }
                }

                // The entering hold is masked under the ghost screen and stored with it, so
                // releasing the ghost entry later unmasks it and lifts the forced tab.
                if (indiceFantome >= 0)
                {
                    TenueDuFantome t = tenuesDuFantome[indiceFantome];
                    t.entrant = signal;
                    t.nav = ongletsEntrant;
                    tenuesDuFantome[indiceFantome] = t;
                    signal.MasquerSous(t.ecran);
                }
            }

            DernieresPiecesTenues = tenues;
            DernierRelais = "entree ecran=" + ecran.ScreenName
                + " tenues=" + tenues
                + " roles=" + rolesPoses
                + " pilule=" + (piluleVisible ? "visible" : "absente");
            // Consuming the snapshot here stops a second entry in the same frame from holding
            // against stale boxes.
            releve.Clear();
            OublierLesRacines();
            return tenues;
        }

        /// <summary>
        /// On exit, holds each active leaving piece whose role and box match an active piece of the
        /// screen just below in the stack, and releases leftover holds on all other pieces.
        /// </summary>
        public static int TenirALaSortie(UI2MenuBase sortant)
        {
            if (sortant == null || !RelaisArme) return 0;

            RectTransform wrapper = sortant.Wrapper;
            RacinesDeChrome(sortant, racines, roles);

            // Rank minus one is the screen that stays visible once the leaving one is gone; with
            // no such screen, or a modal leaving, nothing is held.
            UI2MenuBase dessous = UI2Menus.EcranOuvertAuRang(UI2Menus.RangDansLaPile(sortant) - 1);
            bool poserLeReleve = wrapper != null
                && dessous != null
                && dessous.Wrapper != null
                && !UI2Transitions.EstUneModale(sortant);
            if (poserLeReleve) RacinesDeChrome(dessous, racinesDessous, rolesDessous);

            Vector2 nominale = Vector2.zero;
            // Nominal stays zero when the wrapper is missing; no piece is held then, because
            // poserLeReleve is false.
            if (wrapper != null && !UI2Transitions.PoseNominaleDuContenu(sortant, out nominale))
                nominale = wrapper.anchoredPosition;

            int tenues = 0;
            for (int i = 0; i < racines.Count; i++)
            {
                RectTransform racine = racines[i];

                bool leDessousLaPart = false;
                if (poserLeReleve && racine.gameObject.activeSelf)
                {
                    Rect boite = BoiteDansLeWrapper(racine);
                    for (int e = 0; e < racinesDessous.Count && !leDessousLaPart; e++)
                        leDessousLaPart = rolesDessous[e] == roles[i]
                            && racinesDessous[e].gameObject.activeSelf
                            && MemeBoite(boite, BoiteDansLeWrapper(racinesDessous[e]));
                }

                if (leDessousLaPart)
                {
                    if (UI2ChromeTenue.Tenir(racine, wrapper, nominale, sortant, pourLaSortie: true) != null)
                        tenues++;
                    continue;
                }

                // Any hold still on an unmatched piece is released so it animates out with its
                // screen.
                UI2ChromeTenue reliquat = racine.GetComponent<UI2ChromeTenue>();
                if (reliquat != null) reliquat.Relacher();
            }

            DernieresPiecesTenues = tenues;
            DernierRelais = "sortie ecran=" + sortant.ScreenName
                + " vers=" + (dessous != null ? dessous.ScreenName : "(aucun)")
                + " tenues=" + tenues;
            OublierLesRacines();
            return tenues;
        }

        public static void RacinesDeChrome(UI2MenuBase hote, List<RectTransform> sortie, List<Role> rolesSortie)
        {
            RacinesDeChrome(hote, hote != null ? hote.Wrapper : null, sortie, rolesSortie);
        }

        /// <summary>
        /// Collects the wrapper-level roots of a screen's chrome into two parallel lists (roles
        /// index i belongs to root i): first the PC chrome under ChromeDuPc, then, for a
        /// UI2HubScreen only, the hub's own fields. Both lists are cleared first, even on a null
        /// screen or wrapper.
        /// </summary>
        public static void RacinesDeChrome(UI2MenuBase hote, RectTransform wrapper,
            List<RectTransform> sortie, List<Role> rolesSortie)
        {
            sortie.Clear();
            rolesSortie.Clear();
            if (hote == null || wrapper == null) return;

            UI2ChromeDuPc chrome = ChromeDe(wrapper);
            if (chrome != null)
            {
                Ajouter(wrapper, chrome.capsule, Role.Nav, sortie, rolesSortie);
                Ajouter(wrapper, chrome.plaque, Role.Profil, sortie, rolesSortie);
                Ajouter(wrapper, chrome.soldes, Role.Soldes, sortie, rolesSortie);
                Ajouter(wrapper, chrome.rail, Role.Social, sortie, rolesSortie);
            }

            UI2HubScreen hub = hote as UI2HubScreen;
            if (hub == null) return;

            Ajouter(wrapper, hub.bandeauPseudo, Role.Profil, sortie, rolesSortie);
            Ajouter(wrapper, hub.bandeauRang, Role.Profil, sortie, rolesSortie);
            Ajouter(wrapper, hub.bandeauXp, Role.Profil, sortie, rolesSortie);
            Ajouter(wrapper, hub.bandeauPortrait, Role.Profil, sortie, rolesSortie);
            Ajouter(wrapper, hub.bandeauBoutonProfil, Role.Profil, sortie, rolesSortie);
            Ajouter(wrapper, hub.bandeauOr, Role.Soldes, sortie, rolesSortie);
            Ajouter(wrapper, hub.bandeauCristalViolet, Role.Soldes, sortie, rolesSortie);
            Ajouter(wrapper, hub.bandeauCristalBleu, Role.Soldes, sortie, rolesSortie);
            Ajouter(wrapper, hub.bandeauBoutonSocial, Role.Soldes, sortie, rolesSortie);
            Ajouter(wrapper, hub.bandeauBoutonReglages, Role.Soldes, sortie, rolesSortie);
            Ajouter(wrapper, hub.navCreatures, Role.Nav, sortie, rolesSortie);
            Ajouter(wrapper, hub.navCollection, Role.Nav, sortie, rolesSortie);
            Ajouter(wrapper, hub.navPasse, Role.Nav, sortie, rolesSortie);
            Ajouter(wrapper, hub.navBoutique, Role.Nav, sortie, rolesSortie);
            Ajouter(wrapper, hub.bandeauMatchmaking, Role.File, sortie, rolesSortie);
            Ajouter(wrapper, hub.promptRetour, Role.Retour, sortie, rolesSortie);
        }

        /// <summary>
        /// Adds the root holding one field, merging roles when several fields share a root: e.g.
        /// hub.navCreatures and hub.navPasse under one bar give one entry with Nav.
        /// </summary>
        private static void Ajouter(RectTransform wrapper, Component champ, Role role,
            List<RectTransform> sortie, List<Role> rolesSortie)
        {
            if (champ == null) return;

            /* Le champ peut pointer plus bas que sa piece (un bouton imbrique dans la barre du
               hub) : on remonte au parent direct du wrapper. */
            Transform t = champ.transform;
            while (t != null && t.parent != wrapper) t = t.parent;
            RectTransform racine = t as RectTransform;
            if (racine == null) return;

            int i = sortie.IndexOf(racine);
            if (i >= 0)
            {
                // Retour is never merged into an existing entry, so it only appears on a root that
                // no earlier field claimed.
                if (role != Role.Retour) rolesSortie[i] |= role;
                return;
            }
            sortie.Add(racine);
            rolesSortie.Add(role);
        }

        public static UI2ChromeDuPc ChromeDe(RectTransform wrapper)
        {
            if (wrapper == null) return null;
            // Looked up by the direct child name ChromeDuPc; a screen without it contributes only
            // hub fields.
            Transform t = wrapper.Find("ChromeDuPc");
            return t != null ? t.GetComponent<UI2ChromeDuPc>() : null;
        }

        private static UI2OngletsClair OngletsDe(RectTransform racine)
        {
            UI2OngletsClair dans = racine.GetComponent<UI2OngletsClair>();
            // Tabs on the root itself win; otherwise the first tabs found among its children,
            // inactive ones included.
            return dans != null ? dans : racine.GetComponentInChildren<UI2OngletsClair>(true);
        }

        private static bool TrouverAuReleve(Role role, Rect boite)
        {
            return IndiceAuReleve(role, boite) >= 0;
        }

        /// <summary>
        /// Returns the first recorded piece with the exact same role value and a box within
        /// Tolerance, or -1.
        /// </summary>
        private static int IndiceAuReleve(Role role, Rect boite)
        {
            for (int j = 0; j < releve.Count; j++)
                if (releve[j].role == role && MemeBoite(releve[j].boite, boite)) return j;
            return -1;
        }

        /// <summary>
        /// Holds, for the exit, the snapshotted screen's piece while another screen enters,
        /// returning its index in tenuesDuFantome. Yields -1 when the snapshotted screen is the
        /// entering one, is not a ghost, does not own the piece or has no wrapper.
        /// </summary>
        private static int TenirSurLeFantome(RectTransform piece, UI2MenuBase entrant)
        {
            UI2MenuBase fantome = ecranDuReleve;
            if (piece == null || fantome == null || fantome == entrant) return -1;
            if (!UI2Transitions.EstUnFantome(fantome)) return -1;
            if (!piece.IsChildOf(fantome.transform)) return -1;

            RectTransform wrapper = fantome.Wrapper;
            if (wrapper == null) return -1;
            if (!UI2Transitions.PoseNominaleDuContenu(fantome, out Vector2 nominale))
                nominale = wrapper.anchoredPosition;

            UI2ChromeTenue signal = UI2ChromeTenue.Tenir(piece, wrapper, nominale, fantome, pourLaSortie: true);
            if (signal == null) return -1;

            // Tenir can hand back an existing hold; its entry is reused instead of being listed
            // twice.
            for (int i = 0; i < tenuesDuFantome.Count; i++)
                if (tenuesDuFantome[i].tenue == signal) return i;

            tenuesDuFantome.Add(new TenueDuFantome { ecran = fantome, tenue = signal });
            return tenuesDuFantome.Count - 1;
        }

        /// <summary>
        /// The entry is removed before the releases, so the list no longer holds it when the forced
        /// tab, the mask and the ghost hold are undone.
        /// </summary>
        private static void RelacherUneTenueDuFantome(int indice)
        {
            TenueDuFantome t = tenuesDuFantome[indice];
            tenuesDuFantome.RemoveAt(indice);
            if (t.nav != null) t.nav.LeverLImposition();
            if (t.entrant != null) t.entrant.Demasquer();
            if (t.tenue != null) t.tenue.Relacher();
        }

        /// <summary>
        /// Releases the ghost holds owned by the screen, or all of them when the screen is null,
        /// and returns how many. The loop runs backwards because each release removes its entry.
        /// Entries whose hold is null are purged whatever the screen and not counted.
        /// </summary>
        public static int RelacherLesPiecesDuFantome(UI2MenuBase ecran)
        {
            int relachees = 0;
            for (int i = tenuesDuFantome.Count - 1; i >= 0; i--)
            {
                TenueDuFantome t = tenuesDuFantome[i];
                if (t.tenue == null)
                {
                    RelacherUneTenueDuFantome(i);
                    continue;
                }
                if (ecran != null && t.ecran != ecran) continue;
                RelacherUneTenueDuFantome(i);
                relachees++;
            }
            return relachees;
        }

        public static int PiecesTenuesSurLeFantome => tenuesDuFantome.Count;

        /// <summary>
        /// Lets the relay run when Application.isPlaying is false.
        /// </summary>
        public static bool HorsPlayPourLesBancs = false;

        /// <summary>
        /// Compares all four edges separately: (0,0)-(100,40) and (1,0.5)-(101.2,40) match, but an
        /// edge off by 1.6 does not.
        /// </summary>
        public static bool MemeBoite(Rect a, Rect b)
        {
            return Mathf.Abs(a.xMin - b.xMin) <= Tolerance
                && Mathf.Abs(a.xMax - b.xMax) <= Tolerance
                && Mathf.Abs(a.yMin - b.yMin) <= Tolerance
                && Mathf.Abs(a.yMax - b.yMax) <= Tolerance;
        }

        /// <summary>
        /// Gives the piece's box in the wrapper's space from its rest pose rather than its live
        /// transform. For rect (-50,-20)-(50,20), translation (200,100), no rotation and scale 1
        /// the result is (150,80)-(250,120).
        /// </summary>
        public static Rect BoiteDansLeWrapper(RectTransform piece)
        {
            /* Tenue, le recul de son coussin est la pose du transform mais pas sa vraie place : on
               lit la pose que l'image dessine, sinon le releve memoriserait une piece la ou elle
               n'a jamais ete. */
            Vector3 t, e;
            UI2ChromeTenue tenue = piece.GetComponent<UI2ChromeTenue>();
            if (tenue != null) tenue.PoseDeRepos(out t, out e);
            else UI2DevantLesVitrines.PoseDeBase(piece, out t, out e);
            Matrix4x4 primerToWrapper = Matrix4x4.TRS(t, piece.localRotation, e);
            Rect rect = piece.rect;
            Vector3 p00 = primerToWrapper.MultiplyPoint3x4(new Vector3(rect.xMin, rect.yMin, 0f));
            Vector3 p11 = primerToWrapper.MultiplyPoint3x4(new Vector3(rect.xMax, rect.yMax, 0f));
            // Min and max reorder the two corners, so a negative scale still yields a rect with
            // positive width and height.
            return Rect.MinMaxRect(
                Mathf.Min(p00.x, p11.x), Mathf.Min(p00.y, p11.y),
                Mathf.Max(p00.x, p11.x), Mathf.Max(p00.y, p11.y));
        }

        /// <summary>
        /// Clears the snapshot, the ghost holds and the reported summary without releasing any
        /// hold.
        /// </summary>
        public static void ReinitialiserPourTests()
        {
            releve.Clear();
            ecranDuReleve = null;
            tenuesDuFantome.Clear();
            imageDuReleve = -1;
            navRelevee = false;
            DernierRelais = null;
            DernieresPiecesTenues = 0;
        }

        /// <summary>
        /// Scratch lists shared by every method, filled by RacinesDeChrome and cleared by
        /// OublierLesRacines or inline before returning; a call must not run while another is still
        /// using them.
        /// </summary>
        private static readonly List<RectTransform> racines = new List<RectTransform>(6);
        private static readonly List<Role> roles = new List<Role>(6);
        private static readonly List<RectTransform> racinesDessous = new List<RectTransform>(6);
        private static readonly List<Role> rolesDessous = new List<Role>(6);
    }
}
