using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Recompenses;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Les emotes en partie. Le moteur demande au serveur l'emote choisie sur la roue
    /// locale et montre, en bulles au-dessus des joueurs, celles qui lui arrivent. Le
    /// clavier, la manette et le tactile ouvrent la roue ; un refus s'explique dans l'aide.
    /// </summary>
    [DefaultExecutionOrder(10000)] // après le reste du jeu, pour suivre les joueurs déjà placés
    [DisallowMultipleComponent]
    public sealed class UI2MoteurDesEmotes : MonoBehaviour
    {
        public const string Tag = "UI2_EMOTE";

        /// <summary>
        /// Le temps d'attendre, sans rien montrer, le prefab d'un consommable pas encore
        /// téléchargé. Passé ce délai, ou si le contenu est connu absent, l'emote part
        /// avec son repli.
        /// </summary>
        public const float AttenteDuContenu = 0.45f;

        [Tooltip("Le repère des bulles et de la roue (plein écran, la couche).")]
        public RectTransform couche;

        [Tooltip("Le parent des bulles de la réserve.")]
        public RectTransform reserve;

        [Tooltip("Le modèle ÉTEINT d'une bulle : la réserve en est faite.")]
        public UI2BulleDEmote modeleBulle;

        [Tooltip("La roue d'emotes.")]
        public UI2RoueDEmotes roue;

        bool arme;
        readonly List<UI2BulleDEmote> bulles = new List<UI2BulleDEmote>();
        readonly Dictionary<UI2BulleDEmote, Suivi> suivis = new Dictionary<UI2BulleDEmote, Suivi>();
        readonly List<EnAttente> enAttente = new List<EnAttente>();
        readonly CadenceVisibleDesEmotes cadence = new CadenceVisibleDesEmotes();
        readonly EmplacementDeRoue[] emplacements = new EmplacementDeRoue[8];
        readonly HashSet<string> echecsDits = new HashSet<string>(StringComparer.Ordinal);
        readonly List<Vector2> frisbees = new List<Vector2>();
        int siegeDeLaCadence = -1;

        // -----------------------------------------------------------------
        // La roue : ce qu'elle fait, et d'où vient la main.
        // -----------------------------------------------------------------

        PhaseDeRoue phase;
        SourceDeRoue source;
        float debutOuverture;
        float debutPhase;
        int survol = -1;
        int envoye = -1;
        Vector2 curseur;
        int survolDeGrace = -1;
        float finDeGrace;
        bool suspendueParLeJoueur;
        string raisonDuRefus;

        readonly bool[] tenuAvant = new bool[4];
        readonly bool[] tenusCetteImage = new bool[4];

        // -----------------------------------------------------------------
        // Cycle de vie
        // -----------------------------------------------------------------

        /// <summary>Le temps que la roue et les bulles prennent : non réduit.</summary>
        public static float Maintenant => Time.unscaledTime;

        /// <summary>L'état de la roue, pour les essais.</summary>
        public PhaseDeRoue PhaseDeLaRoue => phase;

        /// <summary>Les bulles de la réserve.</summary>
        public IList<UI2BulleDEmote> Bulles => bulles;

        /// <summary>Le moteur appelle ça au chargement de la scène de partie.</summary>
        public void Armer()
        {
            arme = true;
            AssurerLaReserve();
            cadence.Reinitialiser();
            // The seat is noted so Update can reset the cadence when the local seat changes
            // mid-match.
            siegeDeLaCadence = OnlineRecompensesEnPartie.SiegeLocal;
            // Closing before the queue is cleared matters, so a re-arm never carries a
            // half-finished send into the new scene.
            FermerLaRoue(immediat: true);
            enAttente.Clear();
            Precharger();
        }

        /// <summary>Le retour aux menus, la déconnexion : on remet tout à zéro.</summary>
        public void Desarmer()
        {
            arme = false;
            FermerLaRoue(immediat: true);
            enAttente.Clear();
            for (int i = 0; i < bulles.Count; i++)
            {
                if (bulles[i] != null) bulles[i].Liberer();
            }
            suivis.Clear();
            EmotesEnPartie.RoueArmee = false;
            EmotesEnPartie.RoueTientLaVisee = false;
        }

        /// <summary>La réserve : huit bulles éteintes.</summary>
        void AssurerLaReserve()
        {
            // The pool is built once: re-arming keeps the existing bubbles, and without a template
            // there is no pool at all.
            if (bulles.Count > 0 || modeleBulle == null) return;
            RectTransform parent = reserve != null ? reserve : couche;
            for (int i = 0; i < 8; i++)
            {
                var bulle = Instantiate(modeleBulle, parent, false);
                bulle.name = "Bulle" + i;
                bulle.Liberer();
                bulles.Add(bulle);
            }
        }

        /// <summary>
        /// Le catalogue et les emotes des joueurs assis en amont, pour que l'emote
        /// arrive vite.
        /// </summary>
        void Precharger()
        {
            // Reading Actuel only starts loading the catalogue; the value itself is discarded.
            _ = CatalogueDeRecompenses.Actuel;
            for (int s = 0; s < 6; s++)
            {
                var recompenses = OnlineRecompensesEnPartie.Recompenses(s);
                if (recompenses == null) continue;
                for (int i = 0; i < 8; i++)
                {
                    string cle = recompenses.Emote(i);
                    if (!string.IsNullOrEmpty(cle)) UI2ContenuDeCarte.Prefab("emote", cle, null);
                }
            }
        }

        // -----------------------------------------------------------------
        // Le serveur parle, la bulle part
        // -----------------------------------------------------------------

        /// <summary>
        /// Une emote est arrivée du serveur. Le filtre (<see cref="EmotesEnPartie.DoitMontrer"/>)
        /// décide si elle se montre.
        /// </summary>
        public void Recevoir(EmoteJoueeV29 emote)
        {
            if (!arme || VfxCosmetiques.SurLeServeur) return;
            try
            {
                int moi = OnlineRecompensesEnPartie.SiegeLocal;
                bool coupee = SourdineDesEmotes.EstCoupe(emote.Siege);
                bool allie = EmotesEnPartie.EstAllie(moi, emote.Siege);
                if (!EmotesEnPartie.DoitMontrer(emote.EstLocale, coupee, EmotesEnPartie.Filtre, allie)) return;

                // Un joueur n'a jamais deux emotes en attente : la nouvelle remplace
                // celle qui n'est pas encore partie.
                for (int i = enAttente.Count - 1; i >= 0; i--)
                {
                    if (enAttente[i].siege == emote.Siege) enAttente.RemoveAt(i);
                }

                // Le prefab peut ne pas être encore là : l'emote attend un peu avant de partir.
                enAttente.Add(new EnAttente
                {
                    siege = emote.Siege,
                    cle = emote.Cle,
                    locale = emote.EstLocale,
                    recueA = Maintenant,
                });
                TraiterLesAttentes();
            }
            catch (Exception e) { DireLEchec("reception", e); }
        }

        /// <summary>
        /// Les emotes en attente partent dès que leur contenu est là, qu'il est connu
        /// absent, ou que l'attente est passée.
        /// </summary>
        void TraiterLesAttentes()
        {
            for (int i = 0; i < enAttente.Count; i++)
            {
                var a = enAttente[i];
                // Le joueur local ne se montre pas avant l'atterrissage de l'envoi sur la roue.
                if (a.locale && phase == PhaseDeRoue.Envoi
                    && Maintenant - debutPhase < UI2RoueDEmotes.AtterrissageDeLEnvoi) continue;

                GameObject prefab = UI2ContenuDeCarte.Prefab("emote", a.cle, null);
                bool connuAbsent = UI2ContenuDeCarte.EstConnuAbsent(RecompenseFamilles.Adresse("emote", a.cle));
                // A missing prefab holds the emote back for at most AttenteDuContenu seconds after
                // reception (0.45 s): received at 10.00, it leaves by 10.45 even with no content,
                // then shows with the key's fallback form and text. A prefab known absent skips
                // the wait at once.
                if (prefab == null && !connuAbsent && Maintenant - a.recueA < AttenteDuContenu) continue;

                // Removing while walking forward needs the index stepped back, otherwise the entry
                // that slides into slot i is skipped this frame.
                enAttente.RemoveAt(i);
                i--;
                Montrer(a.siege, a.cle, prefab != null ? prefab.GetComponent<UI2EmoteDeContenu>() : null);
            }
        }

        /// <summary>
        /// Fait partir la bulle : l'autocollant ou le <c>glyphe</c> du contenu, le texte du
        /// catalogue (à défaut, la clé), la pose et le son.
        /// </summary>
        void Montrer(int siege, string cle, UI2EmoteDeContenu contenu)
        {
            Player joueur = EmotesEnPartie.JoueurDuSiege(siege);
            if (joueur == null || EmotesEnPartie.DoitSeTaire(joueur)) return;

            float maintenant = Maintenant;
            // Un joueur, une pensée : la nouvelle congédie celles qui sont encore visibles.
            CongedierLesBullesDuSiege(bulles, siege, maintenant);

            UI2BulleDEmote bulle = BulleLibre();
            // All eight bubbles busy and none in exit: the emote is dropped.
            if (bulle == null) return;

            FormeDEmote forme = contenu != null ? contenu.forme : EmotesEnPartie.FormeParLaCle(cle);
            string langue = UI2Strings.CurrentLanguageCode();
            string texte = TexteDe(CatalogueDeRecompenses.Actuel, cle, langue, forme);
            Sprite image = contenu != null ? contenu.Autocollant(88f) : null;
            Sprite glyphe = contenu != null ? contenu.glyphe : null;
            Color couleur = CouleurDuJoueur(joueur);

            // Last sibling draws above the wheel; opening the wheel later puts the wheel back on
            // top.
            bulle.transform.SetAsLastSibling(); // au-dessus de la roue s'il y en a une
            bulle.Montrer(siege, cle, forme, texte, image, glyphe, contenu, couleur, maintenant);
            suivis[bulle] = new Suivi { joueur = joueur };

            if (forme == FormeDEmote.Animation)
            {
                string pose = contenu != null && !string.IsNullOrEmpty(contenu.pose)
                    ? contenu.pose : EmotesEnPartie.PoseParLaCle(cle);
                EmotesEnPartie.JouerLaPose(joueur, contenu != null ? contenu.poses : null, pose);
            }

            JouerLeSon("event:/ui/show");
            Debug.Log("[BBBUI2] UI2_EMOTE_MONTREE seat=" + siege + " cle=" + cle + " forme=" + forme
                + " contenu=" + (contenu != null ? "oui" : "repli"));
        }

        /// <summary>
        /// Congédie, sur une courte sortie, les bulles encore visibles d'un siège qui
        /// vient d'émettre : un joueur n'a jamais deux pensées en même temps. Rend ce
        /// qu'il a eu à faire, pour les essais ; hors du <see cref="UnityEngine.MonoBehaviour"/>,
        /// la liste et le temps y voyagent en arguments.
        /// </summary>
        public static int CongedierLesBullesDuSiege(IList<UI2BulleDEmote> bulles, int siege, float maintenant)
        {
            int congediees = 0;
            for (int i = 0; bulles != null && i < bulles.Count; i++)
            {
                UI2BulleDEmote precedente = bulles[i];
                if (precedente == null) continue;
                if (precedente.EtatCourant == UI2BulleDEmote.Etat.Libre) continue;
                if (precedente.Siege != siege) continue;
                precedente.Congedier(0.12f, 0.7f, maintenant);
                congediees++;
            }
            return congediees;
        }

        /// <summary>Le texte court du catalogue, sinon son nom, sinon la clé.</summary>
        public static string TexteDe(CatalogueDeRecompenses catalogue, string cle, string langue, FormeDEmote forme)
        {
            if (catalogue == null) return cle ?? string.Empty;
            string texte = catalogue.Texte("emote", cle, langue);
            if (string.IsNullOrEmpty(texte)) texte = catalogue.Nom("emote", cle, langue);
            if (!string.IsNullOrEmpty(texte)) return texte;
            return cle ?? string.Empty;
        }

        /// <summary>Une bulle libre : éteinte d'abord, sinon la plus ancienne en sortie.</summary>
        UI2BulleDEmote BulleLibre()
        {
            UI2BulleDEmote aRendre = null;
            for (int i = 0; i < bulles.Count; i++)
            {
                UI2BulleDEmote bulle = bulles[i];
                if (bulle == null) continue;
                if (bulle.EtatCourant == UI2BulleDEmote.Etat.Libre) return bulle;
                if (bulle.EtatCourant == UI2BulleDEmote.Etat.Sortie
                    && (aRendre == null || bulle.Debut < aRendre.Debut)) aRendre = bulle;
            }
            // A bubble that is taken back from its exit is freed before being handed out, so
            // Montrer starts it from the off state.
            if (aRendre != null) aRendre.Liberer();
            return aRendre;
        }

        /// <summary>La couleur du joueur, celle de sa peinture.</summary>
        public static Color CouleurDuJoueur(Player joueur)
        {
            try
            {
                if (joueur != null && joueur.character != null) return joueur.character.Color;
            }
            catch (Exception) { /* le joueur peut mourir sous nos pieds */ }
            return UI2Clair.Bleu;
        }

        // -----------------------------------------------------------------
        // La roue : le clavier, la manette, le tactile
        // -----------------------------------------------------------------

        /// <summary>Les attentes et la roue avancent à chaque image.</summary>
        void Update()
        {
            if (!arme) return;
            try
            {
                if (siegeDeLaCadence != OnlineRecompensesEnPartie.SiegeLocal)
                {
                    cadence.Reinitialiser();
                    siegeDeLaCadence = OnlineRecompensesEnPartie.SiegeLocal;
                }
                TraiterLesAttentes();
                AvancerLaRoue();
            }
            catch (Exception e)
            {
                DireLEchec("roue", e);
                FermerLaRoue(immediat: true);
            }
        }

        /// <summary>Les emotes suivent leur joueur : après la caméra du monde pour ne pas trembler.</summary>
        void LateUpdate()
        {
            if (!arme) return;
            try { Suivre(); }
            catch (Exception e) { DireLEchec("suivi", e); }
        }

        /// <summary>
        /// La roue peut vivre : le joueur local est assis, a au moins une emote, et son
        /// joueur existe.
        /// </summary>
        bool RouePrete(out Player joueurLocal)
        {
            joueurLocal = null;
            int moi = OnlineRecompensesEnPartie.SiegeLocal;
            SeatRewardsV29 recompenses = OnlineRecompensesEnPartie.RoueLocale;
            if (moi < 0 || recompenses == null) return false;

            bool depensable = false;
            // The wheel opens only if at least one of the eight slots holds an emote.
            for (int i = 0; i < 8; i++) depensable |= recompenses.Emote(i).Length > 0;
            if (!depensable) return false;

            joueurLocal = EmotesEnPartie.JoueurDuSiege(moi);
            return joueurLocal != null;
        }

        /// <summary>Un menu ouvert passe avant la roue : le t tapé dans un champ de texte n'ouvre rien.</summary>
        static bool UnMenuEstOuvert()
            => Singleton<UIManager>.InstanceExists && Singleton<UIManager>.Instance.GetCurrentMenu() != null;

        /// <summary>
        /// La roue suit le joueur local : les touches qui passent, la visée qui vient de
        /// la souris, de la manette ou du tactile, l'envoi, le refus qui s'explique.
        /// </summary>
        void AvancerLaRoue()
        {
            bool prete = RouePrete(out Player joueurLocal);
            EmotesEnPartie.RoueArmee = prete;
            float maintenant = Maintenant;
            bool menu = UnMenuEstOuvert();

            SourceDeRoue appuyee;
            bool[] tenus = LireLesTouches(out appuyee);

            switch (phase)
            {
                case PhaseDeRoue.Fermee:
                    // Opening needs a fresh press: the key must not have been held on the previous
                    // frame, so keeping T down after a send or refusal does not reopen the wheel.
                    if (prete && !menu && appuyee != SourceDeRoue.Aucune && !tenuAvant[(int)appuyee])
                        OuvrirLaRoue(appuyee, joueurLocal, maintenant);
                    break;

                case PhaseDeRoue.Ouverte:
                    if (!prete || menu)
                    {
                        FermerLaRoue(immediat: false);
                        break;
                    }

                    suspendueParLeJoueur = EmotesEnPartie.DoitSeTaire(joueurLocal);
                    Vector2 visee = LireLaVisee(maintenant);
                    int secteur = UI2RoueDEmotes.SecteurVise(visee, ZoneMorte(), roue != null ? roue.Pleins : null);

                    // La visée passe par-dessus le moindre tressaillement d'un petit écran :
                    // une courte grâce garde le dernier secteur survolé, sans jamais rester
                    // assez longtemps pour envoyer une emote que le pouce a déjà abandonnée.
                    if (secteur < 0
                        && (source == SourceDeRoue.Manette || source == SourceDeRoue.Tactile)
                        && maintenant < finDeGrace) secteur = survolDeGrace;
                    if (secteur >= 0) { survolDeGrace = secteur; finDeGrace = maintenant + 0.12f; }

                    if (secteur != survol && secteur >= 0) JouerLeSon("event:/ui/select");
                    survol = secteur;

                    // Le clavier envoie aussi au clic, la manette ou le tactile au relâcher.
                    bool clic = source == SourceDeRoue.Clavier && Mouse.current != null
                        && Mouse.current.leftButton.wasPressedThisFrame;
                    // Releasing the key that opened the wheel sends the hovered sector, or closes
                    // the wheel when nothing is hovered. Only the source that opened the wheel
                    // counts, so letting go of another device's button does nothing.
                    if (!tenus[(int)source] || clic)
                    {
                        if (survol >= 0) Envoyer(survol, maintenant);
                        else FermerLaRoue(immediat: false);
                    }
                    break;

                case PhaseDeRoue.Envoi:
                case PhaseDeRoue.Refus:
                case PhaseDeRoue.Fermeture:
                    // Envoi, Refus et Fermeture sont des paliers qui passent d'eux-mêmes.
                    float duree = phase == PhaseDeRoue.Envoi ? 0.26f
                        : phase == PhaseDeRoue.Refus ? 0.24f
                        : 0.12f;
                    // The send, refusal and closing steps last 0.26, 0.24 and 0.12 s, each passed
                    // through DureeClaire, then close immediately.
                    if (maintenant - debutPhase >= UI2Motion.DureeClaire(duree)) FermerLaRoue(immediat: true);
                    break;
            }

            // The held state is copied for the next frame's edge test; this runs after the switch
            // so the opening check above still sees last frame's state.
            for (int i = 0; i < tenus.Length; i++) tenuAvant[i] = tenus[i];
            EmotesEnPartie.RoueTientLaVisee = phase == PhaseDeRoue.Ouverte;
        }

        void OuvrirLaRoue(SourceDeRoue par, Player joueurLocal, float maintenant)
        {
            source = par;
            phase = PhaseDeRoue.Ouverte;
            debutOuverture = maintenant;
            debutPhase = maintenant;
            survol = -1;
            envoye = -1;
            curseur = Vector2.zero;
            survolDeGrace = -1;
            finDeGrace = 0f;
            raisonDuRefus = null;
            suspendueParLeJoueur = EmotesEnPartie.DoitSeTaire(joueurLocal);

            PreparerLaRoue();
            if (roue != null)
            {
                roue.Oublier();
                roue.transform.SetAsLastSibling(); // au-dessus des bulles des autres
            }
            JouerLeSon("event:/ui/on");
        }

        /// <summary>Les huit emplacements de la roue : contenu d'abord, catalogue en repli.</summary>
        void PreparerLaRoue()
        {
            SeatRewardsV29 recompenses = OnlineRecompensesEnPartie.RoueLocale;
            string langue = UI2Strings.CurrentLanguageCode();
            CatalogueDeRecompenses catalogue = CatalogueDeRecompenses.Actuel;
            for (int i = 0; i < emplacements.Length; i++)
            {
                string cle = recompenses != null && i < 8 ? recompenses.Emote(i) : string.Empty;
                if (string.IsNullOrEmpty(cle)) { emplacements[i] = default; continue; }

                GameObject prefab = UI2ContenuDeCarte.Prefab("emote", cle, null);
                UI2EmoteDeContenu contenu = prefab != null ? prefab.GetComponent<UI2EmoteDeContenu>() : null;
                FormeDEmote forme = contenu != null ? contenu.forme : EmotesEnPartie.FormeParLaCle(cle);
                string texte = forme == FormeDEmote.Animation && catalogue != null
                    ? catalogue.Nom("emote", cle, langue) : TexteDe(catalogue, cle, langue, forme);
                emplacements[i] = new EmplacementDeRoue {
                    plein = true,
                    forme = forme,
                    texte = string.IsNullOrEmpty(texte) ? cle : texte,
                    image = contenu != null ? contenu.Autocollant(66f) : null,
                    glyphe = contenu != null ? contenu.glyphe : null,
                };
            }
            if (roue != null) roue.Preparer(emplacements);
        }

        /// <summary>
        /// Le serveur décide : s'il refuse, la roue le dit et la bulle ne naît jamais.
        /// </summary>
        void Envoyer(int index, float maintenant)
        {
            // A player who must stay silent gets the refusal locally, and no request reaches the
            // server.
            if (suspendueParLeJoueur) { Refuser("indisponible", maintenant); return; }
            if (OnlineRecompensesEnPartie.DemanderEmote(index, out string raison))
            {
                // The cadence records only accepted requests, so refusals use up no charge.
                cadence.Enregistrer(Time.realtimeSinceStartupAsDouble);
                phase = PhaseDeRoue.Envoi;
                envoye = index;
                debutPhase = maintenant;
                JouerLeSon("event:/ui/submit");
                Debug.Log("[BBBUI2] UI2_EMOTE_DEMANDEE index=" + index);
            }
            else Refuser(raison, maintenant);
        }

        void Refuser(string raison, float maintenant)
        {
            phase = PhaseDeRoue.Refus;
            debutPhase = maintenant;
            raisonDuRefus = raison;
            JouerLeSon("event:/ui/nope");
            Debug.Log("[BBBUI2] UI2_EMOTE_REFUSEE_PAR_LE_MIROIR raison=" + raison);
        }

        void FermerLaRoue(bool immediat)
        {
            if (phase == PhaseDeRoue.Fermee) { EmotesEnPartie.RoueTientLaVisee = false; return; }
            // A non-immediate close only animates from the open state; any other step closes
            // outright.
            if (immediat || phase != PhaseDeRoue.Ouverte)
            {
                phase = PhaseDeRoue.Fermee;
                source = SourceDeRoue.Aucune;
                survol = -1;
                envoye = -1;
                if (roue != null) roue.Oublier();
            }
            else
            {
                phase = PhaseDeRoue.Fermeture;
                debutPhase = Maintenant;
            }
            EmotesEnPartie.RoueTientLaVisee = false;
        }

        /// <summary>
        /// Gamepad values are in stick units (0 to 1); touch and mouse values are in wheel-local
        /// units, after dividing by the canvas scale.
        /// </summary>
        float ZoneMorte()
        {
            switch (source)
            {
                case SourceDeRoue.Manette: return 0.45f;
                case SourceDeRoue.Tactile: return 30f;
                default: return 38f;
            }
        }

        /// <summary>
        /// Les touches de la roue, lues sur les périphériques réels.
        /// </summary>
        bool[] LireLesTouches(out SourceDeRoue tenue)
        {
            // The same array is reused every frame, so a caller must not keep it past the frame;
            // it is cleared first so stale holds never carry over.
            bool[] tenuMaintenant = tenusCetteImage;
            Array.Clear(tenuMaintenant, 0, tenuMaintenant.Length);
            tenue = SourceDeRoue.Aucune;

            try
            {
                Keyboard clavier = Keyboard.current;
                tenuMaintenant[(int)SourceDeRoue.Clavier] = clavier != null
                    && clavier.tKey.isPressed && !UI2MenuBase.UneSaisieDeTexteALaMain();

                var bras = Gamepad.all;
                for (int i = 0; i < bras.Count; i++)
                {
                    if (bras[i] != null && bras[i].buttonEast.isPressed)
                    {
                        tenuMaintenant[(int)SourceDeRoue.Manette] = true;
                        break;
                    }
                }

                tenuMaintenant[(int)SourceDeRoue.Tactile] = CaldeVik.TouchControls.TouchOverlay.EmoteMaintenue;
            }
            catch (Exception)
            {
                // Aucun périphérique d'entrée (tests en éditeur) : pas de main, rien d'appuyé.
            }

            // When several devices hold at once, the keyboard wins, then the gamepad, then touch.
            if (tenuMaintenant[(int)SourceDeRoue.Clavier]) tenue = SourceDeRoue.Clavier;
            else if (tenuMaintenant[(int)SourceDeRoue.Manette]) tenue = SourceDeRoue.Manette;
            else if (tenuMaintenant[(int)SourceDeRoue.Tactile]) tenue = SourceDeRoue.Tactile;
            return tenuMaintenant;
        }

        /// <summary>La visée de la main tenue, dans le repère local de la roue.</summary>
        Vector2 LireLaVisee(float maintenant)
        {
            float scale = EchelleDuCanvas();
            try
            {
                switch (source)
                {
                    case SourceDeRoue.Clavier:
                        Mouse souris = Mouse.current;
                        if (souris != null)
                        {
                            // The mouse delta is divided by the canvas scale so the cursor moves
                            // in wheel units, and its length is capped at 160 so a long swipe does
                            // not need an equally long swipe back.
                            curseur += souris.delta.ReadValue() / scale;
                            curseur = Vector2.ClampMagnitude(curseur, 160f);
                        }
                        return curseur;

                    case SourceDeRoue.Manette:
                        Vector2 plusLoin = Vector2.zero;
                        var bras = Gamepad.all;
                        for (int i = 0; i < bras.Count; i++)
                        {
                            Vector2 stick = bras[i] != null ? bras[i].rightStick.ReadValue() : Vector2.zero;
                            // With several gamepads, the stick pushed furthest wins, whichever pad
                            // it is on.
                            if (stick.sqrMagnitude > plusLoin.sqrMagnitude) plusLoin = stick;
                        }
                        return plusLoin;

                    case SourceDeRoue.Tactile:
                        Vector2 depuis = CaldeVik.TouchControls.TouchOverlay.EmoteDepart;
                        // Touch aim is the finger's offset from where the emote press started, not
                        // an absolute screen position.
                        return (CaldeVik.TouchControls.TouchOverlay.EmotePosition - depuis) / scale;
                }
            }
            catch (Exception) { /* pas de périphérique sous la main : visée nulle */ }
            return Vector2.zero;
        }

        float EchelleDuCanvas()
        {
            Canvas canvas = couche != null ? couche.GetComponentInParent<Canvas>() : null;
            // A near-zero scale factor falls back to 1 to avoid dividing by zero in aim.
            return canvas != null && canvas.scaleFactor > 0.0001f ? canvas.scaleFactor : 1f;
        }

        // -----------------------------------------------------------------
        // Le suivi des joueurs : position, retrait
        // -----------------------------------------------------------------

        /// <summary>
        /// Chaque bulle en l'air se pose au-dessus de la tête de son joueur et le suit ;
        /// elle se congédie quand le joueur disparaît, doit se taire ou est coupé, et se
        /// libère quand il n'est plus projetable à l'écran.
        /// </summary>
        void Suivre()
        {
            float maintenant = Maintenant;
            float dt = Time.unscaledDeltaTime;
            Camera monde = CameraDuMonde();
            Canvas canvasUi = couche != null ? couche.GetComponentInParent<Canvas>() : null;
            Camera camUI = canvasUi != null && canvasUi.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvasUi.worldCamera : null;
            // Les projectiles en vol d'abord : la bulle et la roue s'en écartent à l'image.
            RelevaLesFrisbees(monde, camUI);

            for (int i = 0; i < bulles.Count; i++)
            {
                UI2BulleDEmote bulle = bulles[i];
                if (bulle == null || bulle.EtatCourant == UI2BulleDEmote.Etat.Libre) continue;

                suivis.TryGetValue(bulle, out Suivi suivi);
                Player joueur = suivi != null ? suivi.joueur : null;
                // Muting keeps the local player's own bubble: only other seats' bubbles are
                // dismissed when muted.
                if (joueur == null || joueur.character == null || EmotesEnPartie.DoitSeTaire(joueur)
                    || (SourdineDesEmotes.EstCoupe(bulle.Siege) && bulle.Siege != OnlineRecompensesEnPartie.SiegeLocal))
                    bulle.Congedier(0.12f, 0.9f, maintenant);

                Vector2 local;
                // A player who can no longer be projected frees the bubble outright, skipping its
                // exit, since there is no point to place it at.
                if (monde == null || suivi == null || !Projeter(monde, camUI, TeteDe(suivi), out local))
                {
                    bulle.Liberer(); // le joueur n'est plus à l'écran ou le monde n'a plus de caméra
                    continue;
                }

                // The bubble rests 10 units above the projected head. The frisbee test widens half
                // the body by 26 units on each side, so the bubble reacts before a disc actually
                // overlaps it.
                Vector2 cible = local + new Vector2(0f, 10f);
                bool sousUnFrisbee = SousUnFrisbee(cible + bulle.CentreDuCorps,
                    bulle.TailleDuCorps * 0.5f + new Vector2(26f, 26f));
                bulle.Evaluer(maintenant, dt, cible, sousUnFrisbee);
            }

            SuivreLaRoue(monde, camUI, maintenant, dt);
        }

        /// <summary>
        /// La roue suit le joueur local : chaque image, elle se repose à mi-hauteur de lui,
        /// bornée à l'écran, et reçoit son état, dont les secteurs où passe un projectile.
        /// </summary>
        void SuivreLaRoue(Camera monde, Camera camUI, float maintenant, float dt)
        {
            if (roue == null) return;
            if (phase == PhaseDeRoue.Fermee) { roue.Evaluer(default, dt); return; }

            Player joueur = EmotesEnPartie.JoueurDuSiege(OnlineRecompensesEnPartie.SiegeLocal);
            Vector2 tete = Vector2.zero, corps = Vector2.zero;
            bool projetes = joueur != null && monde != null;
            if (projetes)
            {
                var suivi = new Suivi { joueur = joueur };
                projetes = Projeter(monde, camUI, TeteDe(suivi), out tete)
                    && Projeter(monde, camUI, joueur.transform.position, out corps);
            }

            // The wheel centres halfway between feet and head; when the player cannot be
            // projected, it falls back to the layer's centre.
            Vector2 centre = projetes ? Vector2.Lerp(corps, tete, 0.5f) : Vector2.zero;
            centre = BornerALEcran(centre);
            if (roue.racine != null) roue.racine.anchoredPosition = centre;

            double moment = Time.realtimeSinceStartupAsDouble;
            double miroir = OnlineRecompensesEnPartie.SecondesAvantProchaineEmote;
            float progression = cadence.ProgressionDeLAttente(moment);
            // When the server still reports a wait but the local cadence thinks it is over, the
            // progress is taken from the server instead, on a three-second scale: 1.5 s left gives
            // 0.5, and 3 s or more gives 0.
            if (miroir > 0.05 && progression >= 0.999f)
                progression = Mathf.Clamp01(1f - (float)(miroir / 3.0));
            var etat = new EtatDeRoue
            {
                phase = phase,
                depuisOuverture = maintenant - debutOuverture,
                depuisPhase = maintenant - debutPhase,
                survol = survol,
                envoye = envoye,
                viseeActive = phase == PhaseDeRoue.Ouverte && survol >= 0,
                angleDeVisee = survol >= 0 ? UI2RoueDEmotes.AngleDuSecteur(survol) : 0f,
                attente = progression,
                charges = cadence.ChargesDisponibles(moment),
                suspendue = suspendueParLeJoueur || miroir > 0.05,
                cibleDEnvol = projetes ? (tete + new Vector2(0f, 32f)) - centre : new Vector2(0f, 60f),
                occultes = SecteursSousUnFrisbee(centre),
            };

            // Le clavier vise la souris : on tire la visée dans l'état avant l'Evaluer.
            if (phase == PhaseDeRoue.Ouverte && source == SourceDeRoue.Clavier && curseur.sqrMagnitude > 1f)
            {
                // With the mouse, the aim counts as active only past 38 units from the centre, the
                // same figure as the keyboard's dead zone in ZoneMorte.
                etat.viseeActive = curseur.magnitude >= 38f;
                etat.angleDeVisee = UI2RoueDEmotes.AngleDeVisee(curseur);
            }

            roue.PoserLAide(ToucheDAide(), GlypheDAide(), PhraseDAide(etat, miroir));
            roue.Evaluer(etat, dt);
        }

        /// <summary>La touche du clavier dans l'aide, quand la roue a la main.</summary>
        string ToucheDAide() => source == SourceDeRoue.Clavier ? "T" : null;

        /// <summary>Le glyphe de la manette dans l'aide, dans la disposition de l'appareil.</summary>
        Sprite GlypheDAide()
        {
            if (source != SourceDeRoue.Manette) return null;
            try { return UI2PadGlyphes.Current.SpritePourElement(UI2PadElement.B, UI2PadGlyphes.Disposition); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// L'aide au centre dit ce qui se passe : l'indisponibilité, l'attente avant la
        /// prochaine emote, ou le geste d'envoi selon la main.
        /// </summary>
        string PhraseDAide(EtatDeRoue e, double miroir)
        {
            string langue = UI2Strings.CurrentLanguageCode();
            if (suspendueParLeJoueur) return UI2Strings.Resolve("ui2_emote_indisponible", langue, "Not available right now");
            // The wait shown is the longer of the server's and the local cadence's; 1.2 s shows as
            // 2, rounded up.
            double attente = Math.Max(miroir, cadence.SecondesAvantProchain(Time.realtimeSinceStartupAsDouble));
            if (attente > 0.05)
                return UI2Strings.Format("ui2_emote_attente", langue, "Next emote in {0} s", Mathf.CeilToInt((float)attente).ToString());
            if (source != SourceDeRoue.Tactile) return UI2Strings.Resolve("ui2_emote_relacher", langue, "Release to send");
            return UI2Strings.Resolve("ui2_emote_glisser", langue, "Slide, then release");
        }

        /// <summary>Le centre de la roue bornée : l'anneau entier reste dans la couche plein écran.</summary>
        Vector2 BornerALEcran(Vector2 centre)
        {
            if (couche == null) return centre;
            Rect r = couche.rect;
            float dehors = 222f;
            // The bottom margin adds 26 and 34 to the 222 ring margin (282 in all), leaving room
            // below the ring for the help line.
            float dessus = dehors + 26f + 34f;
            float x = Mathf.Clamp(centre.x, r.xMin + dehors, r.xMax - dehors);
            float y = Mathf.Clamp(centre.y, r.yMin + dessus, r.yMax - dehors);
            return new Vector2(x, y);
        }

        /// <summary>La caméra du monde de partie, ou null.</summary>
        static Camera CameraDuMonde()
        {
            if (!Singleton<Camera3D>.InstanceExists) return null;
            Camera3D camera3d = Singleton<Camera3D>.Instance;
            return camera3d != null ? camera3d.gameCamera : null;
        }

        /// <summary>Une position du monde vers le repère local de la couche plein écran.</summary>
        bool Projeter(Camera monde, Camera camUI, Vector3 position, out Vector2 local)
        {
            local = Vector2.zero;
            Vector3 ecran = monde.WorldToScreenPoint(position);
            // A point behind the camera has a screen z of zero or less and is refused; without
            // this, it would project mirrored onto the screen.
            if (ecran.z <= 0f || couche == null) return false;
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(couche, ecran, camUI, out local);
        }

        /// <summary>Le point où la bulle vient se poser : l'ancre de tête du joueur.</summary>
        static Vector3 TeteDe(Suivi s)
        {
            Player joueur = s.joueur;
            if (joueur == null) return Vector3.zero;
            Character corps = joueur.character;
            // The head anchor is looked up again only when the character changes or the anchor is
            // gone, and it is cached on the Suivi otherwise.
            if (corps != s.corps || s.tete == null)
            {
                s.corps = corps;
                s.tete = corps != null
                    ? PorteurDeVfxCosmetiques.ResoudreLAncre(corps.transform, "tete") : null;
            }
            // Without a head anchor, the bubble follows the player's root position.
            return s.tete != null ? s.tete.position : joueur.transform.position;
        }

        /// <summary>Les projectiles en vol, lus dans le monde de jeu à l'image.</summary>
        void RelevaLesFrisbees(Camera monde, Camera camUI)
        {
            frisbees.Clear();
            if (monde == null || !Singleton<GameManager>.InstanceExists) return;
            List<Disc> actifs = Singleton<GameManager>.Instance.activeDiscs;
            if (actifs == null) return;
            for (int i = 0; i < actifs.Count; i++)
            {
                Disc disque = actifs[i];
                Vector2 local;
                if (disque != null && disque.isActiveAndEnabled
                    && Projeter(monde, camUI, disque.transform.position, out local))
                    frisbees.Add(local);
            }
        }

        /// <summary>Un projectile passe-t-il sous un rectangle centré en <paramref name="centre"/> ?</summary>
        bool SousUnFrisbee(Vector2 centre, Vector2 demi)
        {
            for (int i = 0; i < frisbees.Count; i++)
            {
                Vector2 d = frisbees[i] - centre;
                if (Mathf.Abs(d.x) <= demi.x && Mathf.Abs(d.y) <= demi.y) return true;
            }
            return false;
        }

        /// <summary>Le masque des secteurs de la roue sous lesquels passe un projectile, dans l'anneau.</summary>
        int SecteursSousUnFrisbee(Vector2 centre)
        {
            int masque = 0;
            float horizon = 224f;
            for (int i = 0; i < frisbees.Count; i++)
            {
                Vector2 d = frisbees[i] - centre;
                // Only discs within the ring's band count, between 58 and 224 units from the
                // centre; closer or further ones mask no sector.
                if (d.magnitude > horizon || d.magnitude < 58f) continue;
                int s = UI2RoueDEmotes.SecteurVise(d, 0f, null);
                // Bit s stands for sector s: a disc over sector 3 sets 1 << 3 = 8.
                if (s >= 0) masque |= 1 << s;
            }
            return masque;
        }

        static void JouerLeSon(string evenement)
        {
            if (!string.IsNullOrEmpty(evenement) && Singleton<AudioManager>.InstanceExists)
                UI2Sons.Jouer(evenement);
        }

        void DireLEchec(string entree, Exception e)
        {
            // Each entry point and exception type is logged once only, so an error repeated every
            // frame does not flood the log.
            if (echecsDits.Add(entree + e.GetType().Name))
                Debug.LogWarning("[BBBUI2] UI2_EMOTE_ECHEC entree=" + entree + " type=" + e.GetType().Name
                    + " message=" + e.Message + " consequence=partie-intacte");
        }

        void OnDisable()
        {
            // The aim must be released if the component turns off mid-wheel, or the game would
            // stay believing the wheel holds it.
            EmotesEnPartie.RoueTientLaVisee = false;
        }

        sealed class Suivi
        {
            public Player joueur;
            public Character corps;
            public Transform tete;
        }

        struct EnAttente
        {
            public int siege;
            public string cle;
            public bool locale;
            public float recueA;
        }
    }
}
