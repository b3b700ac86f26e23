/*
 * Maps each UI role and icon, by its enum member name, to a sprite name held in a public string
 * field of the same name, and maps some roles to tint tokens of the UI2 palette. Callers use the
 * static members: Current loads the asset once from Resources, or builds a hidden in-code default,
 * and caches it. Reflection then turns a role name into its field, and Resoudre hands that sprite
 * name to the injected SpriteProvider. Tints go from role to token in teintes to a UI2Palette
 * colour, falling back to white. On failure the code logs a tagged error and returns empty, null
 * or white, so the caller's own fallback takes over.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Carte du theme : un ScriptableObject qui donne un nom de sprite a chaque role, de sorte
    /// qu'un redesign visuel reaffecte les roles dans l'inspecteur sans toucher aux ecrans.
    ///
    /// Le fournisseur de sprites est injecte par <see cref="SpriteProvider"/> ; tant qu'il ne
    /// l'est pas, ou pour un nom inconnu, la resolution rend null et chaque appelant garde son
    /// resolveur de secours. Sans actif dans Resources, le defaut de code est utilise.
    /// </summary>
    [CreateAssetMenu(fileName = "UI2Theme", menuName = "SOLVEDEX/UI2/Theme", order = 1)]
    public sealed class UI2Theme : ScriptableObject
    {
        /// <summary>Ou chercher l'actif dans Resources.</summary>
        public const string ResourcePath = "UI2/UI2Theme";

        /// <summary>
        /// These tags are embedded in the logged error lines, after the fixed bracket prefix, so a
        /// log search can find each kind of failure. MissingAssetTag and NoProviderTag are reported
        /// at most once until ResetReportingForTests. UnknownRoleTag and EmptyRoleTag are logged on
        /// every failing lookup.
        /// </summary>
        public const string MissingAssetTag = "UI2_THEME_ASSET_MISSING";
        public const string UnknownRoleTag = "UI2_THEME_ROLE_INCONNU";
        public const string EmptyRoleTag = "UI2_THEME_ROLE_VIDE";
        public const string NoProviderTag = "UI2_THEME_SANS_RESOLVEUR";

        /// <summary>Jeton inconnu de la palette pour un role teinte : la piece reste en ecran,
        /// non teintee, et l'absence est signalee.</summary>
        public const string UnknownTintTag = "UI2_THEME_JETON_DE_TEINTE_INCONNU";

        /// <summary>
        /// Palette token shared by every default tint entry in DefautDesTeintes. If
        /// UI2Palette.Current does not know it, each of those roles logs UnknownTintTag when tinted
        /// and is drawn white.
        /// </summary>
        public const string JetonCadre = "goldFrame";

        /// <summary>
        /// Process-wide cache behind Current. It stays set until OverrideCurrent(null), or until
        /// Unity destroys the object, because Unity's overloaded equality then makes it compare
        /// equal to null.
        /// </summary>
        private static UI2Theme cached;
        /// <summary>
        /// One-shot guards for the two throttled reports. They are cleared only by
        /// ResetReportingForTests, so after the first report later failures of the same kind stay
        /// silent.
        /// </summary>
        private static bool missingAssetReported;
        private static bool noProviderReported;
        /// <summary>
        /// Lazily built map from field name to FieldInfo, filled once by NameFields and reused for
        /// every role lookup.
        /// </summary>
        private static Dictionary<string, FieldInfo> nameFields;

        /// <summary>Test hermetique : simule l'absence d'actif sans degrader l'environnement.</summary>
        internal static bool ForceMissingAssetForTests;

        /// <summary>
        /// Point d'injection du resolveur de sprites. Nul, chaque resolution rend null et le
        /// resolveur de secours de l'appelant reprend la main.
        /// </summary>
        public static Func<string, Sprite> SpriteProvider;

        /// <summary>Carte courante : l'actif charge depuis Resources, sinon le defaut de code,
        /// avec un rapport unique de l'absence.</summary>
        public static UI2Theme Current
        {
            // Resolves on first access and caches the result, so the Resources load and any
            // missing-asset report happen at most once per cached instance.
            // ForceMissingAssetForTests is only checked while nothing is cached.
            get
            {
                if (cached != null)
                {
                    return cached;
                }
                UI2Theme loaded = null;
                // A throwing load is reported with the exception type and message. The null check
                // below then calls ReportMissingAsset again, but the one-shot guard is already
                // set, so only the exception detail is logged.
                try
                {
                    if (!ForceMissingAssetForTests)
                    {
                        loaded = Resources.Load<UI2Theme>(ResourcePath);
                    }
                }
                catch (Exception error)
                {
                    ReportMissingAsset(error.GetType().Name + " " + error.Message);
                }
                // Reached when loading was skipped by the test flag, threw, or found no asset. The
                // in-code default instance carries the field initializer values below.
                if (loaded == null)
                {
                    ReportMissingAsset("Resources.Load a rendu null");
                    loaded = CreateInstance<UI2Theme>();
                    loaded.name = "UI2Theme (defauts du code)";
                    // HideAndDontSave keeps the fallback out of the hierarchy and out of saves.
                    // CurrentComesFromAsset also relies on its DontSave bit to tell this instance
                    // apart from a loaded asset.
                    loaded.hideFlags = HideFlags.HideAndDontSave;
                }
                cached = loaded;
                return cached;
            }
        }

        /// <summary>Vrai quand la carte courante vient d'un actif et non du defaut de code.</summary>
        public static bool CurrentComesFromAsset
        {
            // Reading Current may itself trigger the load and the missing-asset report. A theme
            // passed to OverrideCurrent without DontSave in its hideFlags also counts as coming
            // from an asset here.
            get
            {
                UI2Theme theme = Current;
                return theme != null
                    && (theme.hideFlags & HideFlags.DontSave) == 0;
            }
        }

        /// <summary>
        /// Reads the ornament density of whichever map is current, so it follows OverrideCurrent
        /// and the code default alike.
        /// </summary>
        public static UI2Densite DensiteCourante => Current.densite;

        /// <summary>Remplace la carte courante. Nul remet le chargement Resources au prochain
        /// acces.</summary>
        public static void OverrideCurrent(UI2Theme theme)
        {
            // Only the cache changes; the report guards and the test flag keep their state.
            // Passing null makes the next Current access run the Resources load again.
            cached = theme;
        }

        /// <summary>Re-arme les rapports et le forcage pour les tests hermetiques.</summary>
        public static void ResetReportingForTests()
        {
            // Clearing the guards lets each hermetic test see its own first missing-asset and
            // missing-provider reports. The cached theme is left alone, so tests pair this with
            // OverrideCurrent(null) to force a fresh load.
            missingAssetReported = false;
            noProviderReported = false;
            ForceMissingAssetForTests = false;
        }

        /// <summary>Nom du sprite attribue a un role. Un role inconnu ou vide signale sa propre
        /// carence et renvoie vide : le resolveur de secours de l'appel site prend la main.</summary>
        public static string Nom(UI2Role role) => Current.NomDuRole(role.ToString(), UnknownRoleTag);

        /// <summary>Nom du sprite attribue a un pictogramme. Meme regle que Nom(UI2Role).</summary>
        public static string Nom(UI2Icon icone) => Current.NomDuRole(icone.ToString(), UnknownRoleTag);

        /// <summary>
        /// Name lookup comes first and logs its own error when the role has no field or an empty
        /// value. Resoudre then returns null silently for that empty name, so no second report is
        /// produced.
        /// </summary>
        public static Sprite Sprite(UI2Role role) => Resoudre(Nom(role), role.ToString());

        public static Sprite Sprite(UI2Icon icone) => Resoudre(Nom(icone), icone.ToString());

        /// <summary>
        /// Bypasses the role map entirely. An empty or null name returns null without any log, and
        /// the "(par-nom)" label only appears in the no-provider report.
        /// </summary>
        public static Sprite SpriteParNom(string spriteName) => Resoudre(spriteName, "(par-nom)");

        /// <summary>Teinte d'un role, lue sur la carte. Role sans jeton ou jeton inconnu de la
        /// palette : blanc, la piece reste non teintee.</summary>
        public static Color Teinte(UI2Role role)
        {
            // Tint resolution goes through the current map's teintes table and then
            // UI2Palette.Current. Any miss yields white, which leaves the sprite's own colours
            // unchanged.
            Color teinte;
            return Current.TryGetTeinte(role.ToString(), out teinte) ? teinte : Color.white;
        }

        /// <summary>Vrai quand la carte courante accorde une teinte au role (le champ existe et
        /// porte un jeton non vide).</summary>
        public static bool ADesTeintes(UI2Role role)
        {
            // This only checks that a non-empty token is assigned to the role. It can be true even
            // when the palette does not know the token, in which case Teinte still returns white
            // and logs UnknownTintTag.
            return !string.IsNullOrEmpty(NomDeJeton(role));
        }

        /// <summary>Nom du jeton accorde au role sur la carte courante, vide s'il n'en a pas.</summary>
        public static string NomDeJeton(UI2Role role)
        {
            // Uses the role's enum member name exactly, for example UI2Role.NavFond becomes
            // "NavFond". That text is compared ordinally, and case-sensitively, with each entry's
            // role text.
            return Current.JetonDuRole(role.ToString());
        }

        /// <summary>Table role -> jeton de la carte (champs du bloc des teintes de
        /// role). Vrai si le role porte un jeton non vide.</summary>
        public bool TryGetTeinteDeRole(string roleName, out string jeton)
        {
            // Unlike Teinte, this never consults the palette and never logs. It is suitable for
            // inspection code that only needs the assignment itself.
            jeton = JetonDuRole(roleName);
            return !string.IsNullOrEmpty(jeton);
        }

        /// <summary>
        /// Linear scan in array order, so when an asset lists the same role twice, only the first
        /// entry counts. A null table, an unmatched role or a null token all come back as empty.
        /// </summary>
        private string JetonDuRole(string roleName)
        {
            if (teintes == null)
            {
                return string.Empty;
            }
            for (int index = 0; index < teintes.Length; index++)
            {
                if (string.Equals(teintes[index].role, roleName, StringComparison.Ordinal))
                {
                    return teintes[index].jeton ?? string.Empty;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns false with white for a role that has no token, without logging. Only a token the
        /// palette rejects is reported, because the token was assigned but cannot be honoured.
        /// </summary>
        private bool TryGetTeinte(string roleName, out Color teinte)
        {
            teinte = Color.white;
            string jeton = JetonDuRole(roleName);
            if (string.IsNullOrEmpty(jeton))
            {
                return false;
            }
            // TryGetToken's output is overwritten with white on failure, so the caller never sees
            // whatever value the palette left in the out parameter.
            if (!UI2Palette.Current.TryGetToken(jeton, out teinte))
            {
                Debug.LogError($"[BBBUI2] {UnknownTintTag} role={roleName} jeton={jeton} consequence=piece-rendue-non-teintee");
                teinte = Color.white;
                return false;
            }
            return true;
        }

        /// <summary>Nom du champ d'un role : premiere lettre en minuscule.</summary>
        public static string NomDeChamp(string roleName)
        {
            // Empty or null input returns empty, which matches no field. That keeps roleName[0]
            // from throwing.
            if (string.IsNullOrEmpty(roleName))
            {
                return string.Empty;
            }
            // For example "PanneauCadreOrne" becomes "panneauCadreOrne", the field of that role. A
            // role enum member whose lowered name is not a public string field fails the lookup
            // below. Renaming a field therefore breaks both the role lookup and Unity's serialized
            // value, which is keyed by field name.
            return char.ToLowerInvariant(roleName[0]).ToString() + roleName.Substring(1);
        }

        /// <summary>
        /// Reflection reads the field on this instance, so an asset's inspector values win over the
        /// initializers. The tag argument lets callers choose which unknown-role tag is logged.
        /// </summary>
        private string NomDuRole(string roleName, string tag)
        {
            if (!NameFields.TryGetValue(NomDeChamp(roleName), out FieldInfo field))
            {
                // The log names both the role and the field it expected, for example role=Foo
                // attendu=champ-foo, which points straight at the missing declaration.
                Debug.LogError($"[BBBUI2] {tag} role={roleName} attendu=champ-{NomDeChamp(roleName)}");
                return string.Empty;
            }
            string value = field.GetValue(this) as string;
            // A field cleared in the inspector counts as no assignment. The caller gets empty and
            // its own fallback resolver decides what to draw.
            if (string.IsNullOrEmpty(value))
            {
                Debug.LogError($"[BBBUI2] {EmptyRoleTag} role={roleName}");
                return string.Empty;
            }
            return value;
        }

        /// <summary>Nom du sprite d'un role sans aucun rapport. Faux si le role n'a pas de champ.</summary>
        public bool TryGetRole(string roleName, out string spriteName)
        {
            // Silent counterpart of NomDuRole. It returns true whenever the field exists, even if
            // its value is null or empty, so callers must check spriteName themselves.
            spriteName = null;
            if (string.IsNullOrEmpty(roleName) || !NameFields.TryGetValue(NomDeChamp(roleName), out FieldInfo field))
            {
                return false;
            }
            spriteName = field.GetValue(this) as string;
            return true;
        }

        /// <summary>Noms de tous les champs de role de la carte.</summary>
        public static IEnumerable<string> ChampsDeRole => NameFields.Keys;

        /// <summary>
        /// Collects every public instance field of type string. Constants and static fields are
        /// excluded by the binding flags, and non-string fields such as densite and teintes by the
        /// type test. Every public string field added to this class therefore becomes a role that
        /// ChampsDeRole lists and a lookup can resolve.
        /// </summary>
        private static Dictionary<string, FieldInfo> NameFields
        {
            get
            {
                if (nameFields != null)
                {
                    return nameFields;
                }
                // Ordinal keys make field names case-sensitive, which is why NomDeChamp must
                // reproduce the exact lowercase first letter.
                var fields = new Dictionary<string, FieldInfo>(StringComparer.Ordinal);
                FieldInfo[] candidates = typeof(UI2Theme).GetFields(BindingFlags.Instance | BindingFlags.Public);
                for (int index = 0; index < candidates.Length; index++)
                {
                    if (candidates[index].FieldType == typeof(string))
                    {
                        fields[candidates[index].Name] = candidates[index];
                    }
                }
                // The field set of a type is fixed at runtime, so building it once is enough for
                // the whole process.
                nameFields = fields;
                return nameFields;
            }
        }

        /// <summary>Resout un nom de sprite via le fournisseur injecte. Sans fournisseur, nul,
        /// avec un constat unique, jamais repete a chaque trame.</summary>
        private static Sprite Resoudre(string spriteName, string roleName)
        {
            // An empty name means the role lookup already failed and was reported, so returning
            // null here avoids a duplicate report and skips the provider.
            if (string.IsNullOrEmpty(spriteName))
            {
                return null;
            }
            // The delegate is read once into a local, so the null check and the call below use the
            // same provider even if SpriteProvider is reassigned in between.
            Func<string, Sprite> provider = SpriteProvider;
            if (provider == null)
            {
                // Only the first role and piece that hit a missing provider appear in the log.
                // Later misses return null quietly, which keeps per-frame calls from flooding the
                // console.
                if (!noProviderReported)
                {
                    noProviderReported = true;
                    Debug.LogError($"[BBBUI2] {NoProviderTag} role={roleName} piece={spriteName} consequence=aucun-sprite-resolu");
                }
                return null;
            }
            // Whatever the provider returns, including null for a name it does not know, is passed
            // straight back to the caller.
            return provider(spriteName);
        }

        /// <summary>
        /// Shared by both failure paths of Current. Whichever path reports first supplies the
        /// logged detail, and the other is suppressed.
        /// </summary>
        private static void ReportMissingAsset(string detail)
        {
            if (missingAssetReported)
            {
                return;
            }
            missingAssetReported = true;
            Debug.LogError($"[BBBUI2] {MissingAssetTag} path={ResourcePath} detail={detail} consequence=theme-par-defaut-du-code-utilise");
        }

        /// <summary>
        /// Default density of the code map. DensiteCourante exposes the current map's value.
        /// </summary>
        [Header("Densite d'ornement")]
        public UI2Densite densite = UI2Densite.Normal;

        /// <summary>
        /// Each field below holds the default sprite name for the role whose enum member matches
        /// the field name with its first letter raised. An asset's serialized values replace these
        /// defaults. Several roles share one sprite: panneauCadre, surbrillanceBouton and
        /// contourActif all name the same one, panneauFond and modale do too, and so do
        /// panneauCadreOrne and navFond. Reassigning one of them in an asset leaves the others
        /// unchanged.
        /// </summary>
        [Header("Surfaces de panneau")]
        public string panneauFond = "UI2_9S_PanneauNuit";
        public string panneauFondOuvert = "UI2_9S_PanneauNuitOuvert";
        public string plaqueBandeau = "UI2_9S_PlaqueBandeau";
        public string plaqueBandeauOuvert = "UI2_9S_PlaqueBandeauOuvert";
        public string panneauCadre = "UI2_9S_FiletBlanc";
        public string panneauCadreOrne = "UI2_9S_FiletOrneCompact";
        public string panneauCadreOrneHaut = "UI2_9S_FiletOrne";
        public string panneauEquipe = "UI2_9S_PanneauEquipe";
        public string languetteEquipe = "UI2_9S_LanguetteLaterale";
        public string rubanEquipe = "UI2_9S_RubanEquipe";

        [Header("Cartes")]
        public string carteFond = "UI2_9S_CarteJoueurLobby";
        public string carteCadre = "UI2_9S_CarteJoueurV2";
        public string carteCadreEquipe = "UI2_9S_CarteJoueurEquipe";
        public string bulleRecompense = "UI2_9S_BulleAward";

        [Header("Commandes")]
        public string boutonPrimaire = "UI2_9S_PlaqueParchemin";
        public string boutonSecondaire = "UI2_9S_BoutonDroit";
        public string boutonSecondairePlein = "UI2_9S_BoutonDroitPlein";
        public string boutonModeEtroit = "UI2_9S_BoutonModeEtroit";
        public string boutonMini = "UI2_9S_PuceMini";
        public string champSaisie = "UI2_9S_ChampSaisie";
        public string caseCode = "UI2_9S_CaseCode";
        public string caseCoche = "UI2_Ico_CaseCoche";
        public string togglePiste = "UI2_9S_TogglePiste";
        public string toggleBouton = "UI2_Orn_ToggleBouton";
        public string basculeActive = "UI2_Ico_ToggleOn";
        public string basculeInactive = "UI2_Ico_ToggleOff";
        public string tuile = "UI2_9S_PorteIcoSobre";
        public string tuileSelection = "UI2_9S_PorteIcoSel";
        public string rangListe = "UI2_9S_RangListePlaque";
        public string rangListeTrait = "UI2_9S_RangListeBorne";
        public string rangListeOuvert = "UI2_9S_RangListeOuvertBorne";
        public string rangListeCoinContenu = "UI2_9S_RangListeCoinContenuBorne";
        public string rangListeCoinContenuTrait = "UI2_9S_RangListeCoinContenuTrait";
        public string rangListeCoinContenuOuvert = "UI2_9S_RangListeCoinContenuOuvertBorne";
        public string onglet = "UI2_9S_Cartouche";
        public string ongletSoulignement = "UI2_9S_OngletUnderline";
        public string caseEquipement = "UI2_9S_CaseEquip";
        public string cadrePastille = "UI2_9S_CadreTeintes";
        public string cadrePastilleSel = "UI2_9S_CadreTeintesSel";
        public string cadrePastilleMince = "UI2_Orn_CadreTeintesMince";
        public string plaqueBoutonSombre = "UI2_9S_PlaqueBoutonNuit";
        public string plaqueNomMini = "UI2_9S_PlaqueNomMini";
        public string cadreBiseaute = "UI2_9S_CadreBiseaute";
        public string champCapsule = "UI2_9S_ChampCapsule";
        public string plaqueOreilles = "UI2_9S_PlaqueOreilles";
        public string plaqueNomLarge = "UI2_9S_PlaqueNomLarge";
        public string plaqueParcheminMini = "UI2_9S_PlaqueParcheminMini";
        public string cartouche = "UI2_9S_CartoucheCodeV2";
        public string cadreSaison = "UI2_9S_CadreSaison";
        public string cadreSaisonMince = "UI2_9S_CadreSaisonMince";
        public string cadreSaisonOuvertCellule = "UI2_9S_CadreSaisonOuvertCellule";
        public string panneauChat = "UI2_9S_PanneauChat";
        public string panneauChatOuvert = "UI2_9S_PanneauChatOuvert";
        public string saisieChat = "UI2_9S_SaisieChat";
        public string cadreTop10 = "UI2_9S_CadreTop10";
        public string cadreHerosClassement = "UI2_9S_CadreHerosClassement";
        public string cadreGamemode = "UI2_9S_CadreGamemode";
        public string cadreReadycheck = "UI2_9S_CadreReadycheck";
        public string cadreReadycheckOuvert = "UI2_9S_CadreReadycheckOuvert";
        public string cadrePopupReglages = "UI2_9S_CadrePopupReglages";
        public string cadrePopupReglagesOuvert = "UI2_9S_CadrePopupReglagesOuvert";
        public string cadreInterieurReglages = "UI2_9S_CadreInterieurReglages";
        public string carteMode = "UI2_9S_CarteMode";
        public string carteModeOuvert = "UI2_9S_CarteModeOuvert";
        public string carteModeSelection = "UI2_9S_CarteModeSel";
        public string carteModeSelectionOuvert = "UI2_9S_CarteModeSelOuvert";
        public string surbrillanceBouton = "UI2_9S_FiletBlanc";
        public string contourActif = "UI2_9S_FiletBlanc";
        /// <summary>
        /// Unlike the neighbouring entries, these two default names lack the common prefix. They
        /// are still resolved only through the injected provider.
        /// </summary>
        public string toucheFond = "FillKey";
        public string toucheCadre = "BorderKey";

        [Header("Chrome d'ecran")]
        public string bandeau = "UI2_9S_BanniereTitre";
        public string navFond = "UI2_9S_FiletOrneCompact";
        public string tooltip = "UI2_9S_Tooltip";
        public string modale = "UI2_9S_PanneauNuit";
        public string voileModal = "UI2_9S_VoileDoux";

        [Header("Jauges")]
        public string barreRail = "UI2_9S_BarreRail";
        public string barreFill = "UI2_9S_BarreFill";
        public string anneauJauge = "UI2_Orn_AnneauJauge";
        public string anneauJaugeFill = "UI2_Orn_AnneauJaugeFill";

        [Header("Sceaux et pastilles (porteurs de sens)")]
        public string sceau = "UI2_Orn_SceauVide";
        public string sceauRang = "UI2_Orn_SceauTierB";
        public string sceauRangA = "UI2_Orn_SceauTierA";
        public string sceauRangS = "UI2_Orn_SceauTierS";
        public string pastille = "UI2_Pip_Plein";
        public string pastilleVide = "UI2_Pip_Vide";
        public string jetonActif = "UI2_Orn_JetonEtoile";
        public string jetonInactif = "UI2_Orn_JetonEtoileGris";
        public string couronneHote = "UI2_Orn_CouronneHote";
        public string couronneVainqueur = "UI2_Orn_CouronneVainq";
        public string laurierBranches = "UI2_Orn_LaurierBranches";
        public string laurierTabteam = "UI2_Orn_LaurierTabteam";
        public string disqueAvatar = "UI2_Bg_DisqueAvatar";
        public string soulignementOrne = "UI2_Orn_SoulignementOnglet";
        public string sceauModale = "UI2_Orn_MedaillonAstre";
        public string pastilleAnneau = "UI2_Orn_PastilleAnneau";
        public string pastilleAnneauGris = "UI2_Orn_PastilleAnneauGris";
        public string emblemeMatch = "UI2_Orn_EmblemeMatch";
        public string pastilleTeinte = "UI2_Bg_PastilleTeinte";
        public string etoileRarete = "UI2_Ico_EtoileRarete";
        public string sceauIntact = "UI2_Orn_SceauIntact";
        public string medaillonRang = "UI2_Orn_MedaillonRang";

        [Header("Lignes a degrade (lot V1, C5 ; kit v13/v13.1 depuis la vague VE6-B)")]
        public string ligneTitre = "UI2_Grad_LigneTitre";
        public string ligneAdaptative = "UI2_Grad_LigneTitreFondu";
        public string barreOnglet = "UI2_Grad_LigneOnglet";
        public string barreFiltre = "UI2_Grad_LigneFiltre";
        public string railPiste = "UI2_Grad_LigneCentre";
        public string barreOngletEclat = "UI2_Orn_EclatOnglet";
        public string barreFiltreEclat = "UI2_Orn_EclatFiltre";
        public string barreFiltreChaude = "UI2_Grad_LigneFiltreChaude";
        public string etoileSoulignement = "UI2_Orn_EtoileSouligne";

        [Header("Ornements (decoratifs)")]
        public string coinEcran = "UI2_Orn_CoinEcran";
        public string coinCarte = "UI2_Orn_CoinCarte";
        public string cadreAvatar = "UI2_Orn_CadreAvatar";
        public string separateurTitre = "UI2_Orn_SepEmbleme";
        public string separateurLigne = "UI2_Orn_SepLosange";
        public string separateurFiligrane = "UI2_Orn_SepFiligrane";
        public string separateurLosangeMince = "UI2_Orn_SepLosangeMince";
        public string voluteTitre = "UI2_Orn_VoluteTitre";
        public string fleuronBord = "UI2_Orn_FleuronBord";
        public string fleuronSection = "UI2_Orn_FleuronSection";
        public string fleuronLibelle = "UI2_Orn_FleuronLibelle";
        public string plumeSceau = "UI2_Orn_PlumeSceau";
        public string fleuronBout = "UI2_Orn_FleuronBout";
        public string etoileOrnement = "UI2_Orn_Etoile";
        public string puceLosange = "UI2_Orn_PuceLosange";
        public string tiretPointilleH = "UI2_Tex_TiretH";
        public string tiretPointilleV = "UI2_Tex_TiretV";
        public string poigneeLosange = "UI2_Orn_PoigneeLosange";
        public string emboutChevron = "UI2_Orn_EmboutChevron";
        public string separateurOu = "UI2_Orn_SeparateurOu";
        public string separateurOuMince = "UI2_Orn_SeparateurOuMince";
        public string medaillonTitre = "UI2_Orn_MedaillonCardinal";
        public string anneauFin = "UI2_Orn_AnneauFin";
        public string silhouette = "UI2_Orn_Silhouette";

        [Header("Fonds d'ecran")]
        public string fondEcranTitre = "UI2_Bg_Titre";
        public string fondEcranMeta = "UI2_Bg_Nuit";
        public string fondEcranHub = "UI2_Bg_Hub";
        public string fondEcranAccueil = "UI2_Fond_Accueil";
        public string fondEcranClassement = "UI2_Fond_Classement";
        public string fondEcranLobby = "UI2_Fond_Lobby";
        public string fondEcranRejoindre = "UI2_Fond_Rejoindre";

        [Header("Effets")]
        public string haloSelection = "UI2_FX_GlowSoft";
        public string haloSelectionRect = "UI2_FX_LueurSelection9S";
        public string poussiere = "UI2_FX_Poussiere";
        public string spinnerRecherche = "UI2_FX_SpinnerAnneau";
        public string rayonLumiere = "UI2_FX_RayonLumiere";
        public string ombreSol = "UI2_FX_OmbreSol";
        public string anneauxOrbite = "UI2_FX_AnneauxOrbite";
        public string anneauRotation = "UI2_FX_AnneauRotation";
        public string rayons = "UI2_FX_Rayons";
        public string silhouetteForge = "UI2_FX_SilhouetteForge";
        public string traceEsquisse = "UI2_FX_TraceEsquisse";

        [Header("Illustrations")]
        public string vignetteAleatoire = "UI2_Ill_VignetteAleatoire";
        public string portraitIndisponible = "UI2_Ill_PortraitCreature";
        public string anneauVignette = "UI2_Orn_AnneauVignette";

        [Header("Socles")]
        public string podium = "UI2_Bg_SoclePodium";
        public string socle = "UI2_Bg_SocleGrave";
        public string socleBas = "UI2_Bg_SocleGraveBas";
        public string socleAccueil = "UI2_Socle_Accueil";
        public string badgePret = "UI2_Badge_Pret";
        public string plaqueLancer = "UI2_9S_PlaqueLancer";
        public string segmentRepos = "UI2_9S_SegmentRepos";
        public string segmentSelection = "UI2_9S_SegmentSel";
        public string rectanglePlein = "UI2_9S_RectPlein";
        public string rectangleOuvert = "UI2_9S_RectOuvert";
        public string rectangleEquerres = "UI2_9S_RectEquerres";
        public string boiteCreation = "UI2_9S_BoiteCreerAcc";
        public string caseGrille = "UI2_9S_CaseGrille";
        public string caseGrilleSelection = "UI2_9S_CaseGrilleSel";
        public string badgeTouche = "UI2_9S_BadgeTouche";
        public string regleNav = "UI2_Grad_RegleNav";
        public string barreXpFill = "UI2_9S_BarreXpFill";
        public string caseRecompense = "UI2_9S_CaseRecompense";
        public string caseRecompenseOuverte = "UI2_9S_CaseRecompenseOuvert";
        public string etiquettePetite = "UI2_9S_EtiquettePetite";
        /// <summary>
        /// Same default sprite as badgeTouche, but a separate role, so an asset can point the two
        /// at different pieces.
        /// </summary>
        public string badgeToucheMini = "UI2_9S_BadgeTouche";
        public string boutonNuit = "UI2_9S_BoutonNuit";
        public string noeudPalier = "UI2_Orn_NoeudPalier";
        public string fanionPremium = "UI2_Orn_FanionPremium";
        public string anneauDefi = "UI2_Orn_AnneauDefi";
        public string medaillonLaurier = "UI2_Orn_MedaillonLaurier";
        public string disqueMedaillon = "UI2_Orn_DisqueMedaillon";
        public string boutonClaimActif = "UI2_9S_BoutonClaimActif";
        public string boutonClaimDormant = "UI2_9S_BoutonClaimDormant";
        public string boutonEquiper = "UI2_9S_BoutonEquiper";
        public string boutonEquiperMince = "UI2_9S_BoutonEquiperMince";
        public string boutonEquiperMincePlein = "UI2_9S_BoutonEquiperMincePlein";
        public string boutonEquiperDetail = "UI2_9S_BoutonEquiperDetail";
        public string ornementObjectif = "UI2_Orn_ObjectifCardinal";
        public string plaquePremium = "UI2_9S_PlaquePremium";
        public string couronneNiveau = "UI2_Orn_CouronneNiveau";
        public string filetLosange = "UI2_Orn_FiletLosangeMince";
        public string barreRailMince = "UI2_9S_BarreRailMince";
        public string barreFillMince = "UI2_9S_BarreFillMince";
        public string barreXpFillMince = "UI2_9S_BarreXpFillMince";
        public string plaqueParcheminMince = "UI2_9S_PlaqueParcheminMince";
        public string cartoucheMince = "UI2_9S_CartoucheMince";
        public string etoileGemme = "UI2_Orn_EtoileGemme";
        public string sceauRuban = "UI2_Orn_SceauRuban";
        public string boutonEncoche = "UI2_9S_BoutonEncoche";
        public string bulleChat = "UI2_9S_BulleChat";
        public string cadreItem = "UI2_9S_CadreItemMince";
        public string plaqueJade = "UI2_9S_PlaqueJadeMince";
        public string plaqueOreillesMince = "UI2_9S_PlaqueOreillesMince";
        public string champSaisieMince = "UI2_9S_ChampSaisieMince";
        public string panneauCadreOrneMince = "UI2_9S_FiletOrneCompactMince";
        public string motifDamasse = "UI2_Bg_MotifDamasse";
        public string anneauMode = "UI2_Orn_AnneauMode";
        public string anneauSimple = "UI2_Orn_AnneauSimple";
        public string boutonRosette = "UI2_Orn_BoutonRosette";
        public string cadreVitrine = "UI2_Orn_CadreVitrineFeuillage";
        public string chainonBadges = "UI2_Orn_ChainonBadges";
        public string coinModale = "UI2_Orn_CoinModale";
        public string medaillonBadge = "UI2_Orn_MedaillonBadge";
        public string medaillonNews = "UI2_Orn_MedaillonNews";
        public string pastilleBouton = "UI2_Orn_PastilleBouton";
        public string rosaceTitre = "UI2_Orn_RosaceTitre";
        public string cadreAvatarNu = "UI2_Orn_CadreAvatarNu";
        public string silhouetteCamee = "UI2_Orn_SilhouetteCamee";
        public string tasOr = "UI2_Ill_TasOr";
        public string pileDePieces = "UI2_Ill_PileDePieces";
        public string illustrationNewsSaison = "UI2_Ill_NewsSaison";
        public string illustrationNewsPatch = "UI2_Ill_NewsPatch";

        [Header("Pictogrammes")]
        public string chat = "UI2_Ico_Chat";
        public string check = "UI2_Ico_Check";
        public string chevron = "UI2_Ico_Chevron";
        public string cible = "UI2_Ico_Cible";
        public string couronne = "UI2_Ico_Couronne";
        public string croix = "UI2_Ico_Croix";
        public string laurier = "UI2_Ico_Laurier";
        public string plus = "UI2_Ico_Plus";
        public string rouage = "UI2_Ico_Rouage";
        public string spectre = "UI2_Ico_Spectre";
        public string rameau = "UI2_Ico_Rameau";
        public string bouclier = "UI2_Ico_Bouclier";
        public string pousse = "UI2_Ico_Pousse";
        public string swap = "UI2_Ico_Swap";
        public string cadreGalerie = "UI2_Ico_CadreGalerie";
        public string cadenas = "UI2_Ico_Lock";
        public string boomerang = "UI2_Ico_Boomerang";
        public string amis = "UI2_Ico_Amis";
        public string banniere = "UI2_Ico_Banniere";
        public string bourse = "UI2_Ico_Bourse";
        public string copie = "UI2_Ico_Copie";
        public string crayon = "UI2_Ico_Crayon";
        public string eclair = "UI2_Ico_Eclair";
        public string enveloppe = "UI2_Ico_Enveloppe";
        public string epees = "UI2_Ico_Epees";
        public string journal = "UI2_Ico_Journal";
        public string plume = "UI2_Ico_Plume";
        public string renard = "UI2_Ico_Renard";
        public string info = "UI2_Ico_Info";
        public string profil = "UI2_Ico_Profil";
        public string emblemeFfa = "UI2_Orn_EmblemeFFA";
        public string emblemeDuos = "UI2_Orn_EmblemeDuos";
        public string emblemeTrios = "UI2_Orn_EmblemeTrios";
        public string emblemeBounty = "UI2_Orn_EmblemeBounty";
        public string emblemeEquipe = "UI2_Orn_EmblemeEquipe";
        public string emblemeCustom = "UI2_Orn_EmblemeCustom";
        public string logoComplet = "UI2_Logo_Avec";
        public string logoSeul = "UI2_Logo_Sans";
        public string logoTitre = "UI2_Logo_Titre";
        public string monnaieOr = "UI2_Dev_Or";
        public string monnaieCristal = "UI2_Dev_CristalViolet";
        public string monnaieCristalBleu = "UI2_Dev_CristalBleu";
        public string etoileJouer = "UI2_Ico_EtoileJouer";
        public string flecheAgrandir = "UI2_Ico_FlecheAgrandir";
        public string flecheDetails = "UI2_Ico_FlecheDetails";
        public string editer = "UI2_Ico_Editer";
        public string globe = "UI2_Ico_Globe";
        public string monRang = "UI2_Ico_MonRang";
        public string creatures = "UI2_Ico_Creatures";
        public string etoileTitre = "UI2_Ico_EtoileTitre";
        public string collection = "UI2_Ico_Collection";
        public string galerie = "UI2_Ico_Galerie";
        public string share = "UI2_Ico_Share";
        public string coller = "UI2_Ico_Coller";
        public string vedette = "UI2_Ico_Vedette";
        public string de = "UI2_Ico_DeRandom";
        public string recherche = "UI2_Ico_Recherche";
        public string sparkleJoin = "UI2_Ico_SparkleJoin";
        public string echangePlace = "UI2_Ico_EchangePlace";
        public string teteLigne = "UI2_Ico_TeteLigne";
        public string titreCollection = "UI2_Orn_TitreCollection";
        public string cercleSaison = "UI2_Ico_CercleSaison";
        public string flecheLanguette = "UI2_Ico_FlecheLanguette";
        public string balance = "UI2_Ico_Balance";
        public string ajoutAmi = "UI2_Ico_AjoutAmi";
        public string roseVents = "UI2_Ico_RoseVents";
        public string podiumBadge = "UI2_Ico_Podium";
        public string gerbe = "UI2_Ico_Gerbe";
        public string replay = "UI2_Ico_Replay";
        public string montre = "UI2_Ico_Montre";
        public string oeil = "UI2_Ico_Oeil";

        /// <summary>
        /// Tint table read by JetonDuRole. The header text names the Unity inspector section.
        /// </summary>
        [Header("Teintes de role (kit v8 : les pieces NEUTRES tirent leur or d'ici)")]
        /// <summary>
        /// Table role -> jeton de la palette UI2. Un role absent ou un jeton inconnu de la
        /// palette laisse la piece non teintee.
        /// </summary>
        public UI2TeinteDeRole[] teintes = DefautDesTeintes();

        /// <summary>
        /// Called by the field initializer, so each new instance, including the code fallback, gets
        /// its own fresh array. An asset's serialized table replaces it entirely. Every default
        /// entry uses JetonCadre, so all these roles share one palette colour unless the asset
        /// changes them.
        /// </summary>
        private static UI2TeinteDeRole[] DefautDesTeintes()
        {
            // Roles missing from this list have no default tint: Teinte returns white for them,
            // ADesTeintes reports false, and nothing is logged.
            return new[]
            {
                new UI2TeinteDeRole(UI2Role.PanneauCadreOrne, JetonCadre),
                new UI2TeinteDeRole(UI2Role.PanneauCadreOrneHaut, JetonCadre),
                new UI2TeinteDeRole(UI2Role.NavFond, JetonCadre),
                new UI2TeinteDeRole(UI2Role.ChampSaisie, JetonCadre),
                new UI2TeinteDeRole(UI2Role.AnneauFin, JetonCadre),
                new UI2TeinteDeRole(UI2Role.CadreAvatar, JetonCadre),
                new UI2TeinteDeRole(UI2Role.CoinEcran, JetonCadre),
                new UI2TeinteDeRole(UI2Role.CoinCarte, JetonCadre),
                new UI2TeinteDeRole(UI2Role.SeparateurTitre, JetonCadre),
                new UI2TeinteDeRole(UI2Role.SeparateurLigne, JetonCadre),
                new UI2TeinteDeRole(UI2Role.SeparateurFiligrane, JetonCadre),
                new UI2TeinteDeRole(UI2Role.SeparateurLosangeMince, JetonCadre),
                new UI2TeinteDeRole(UI2Role.EmboutChevron, JetonCadre),
                new UI2TeinteDeRole(UI2Role.MedaillonTitre, JetonCadre),
                new UI2TeinteDeRole(UI2Role.CadreBiseaute, JetonCadre),
                new UI2TeinteDeRole(UI2Role.ChampCapsule, JetonCadre),
                new UI2TeinteDeRole(UI2Role.AnneauVignette, JetonCadre),
                new UI2TeinteDeRole(UI2Role.SaisieChat, JetonCadre),
                new UI2TeinteDeRole(UI2Role.RectangleOuvert, JetonCadre),
                new UI2TeinteDeRole(UI2Role.RectangleEquerres, JetonCadre),
                new UI2TeinteDeRole(UI2Role.CaseGrille, JetonCadre),
                new UI2TeinteDeRole(UI2Role.CaseRecompense, JetonCadre),
                new UI2TeinteDeRole(UI2Role.CaseRecompenseOuverte, JetonCadre),
                new UI2TeinteDeRole(UI2Role.EtiquettePetite, JetonCadre),
                new UI2TeinteDeRole(UI2Role.BoutonNuit, JetonCadre),
                new UI2TeinteDeRole(UI2Role.PlaqueNomLarge, JetonCadre),
                new UI2TeinteDeRole(UI2Role.NoeudPalier, JetonCadre),
                new UI2TeinteDeRole(UI2Role.AnneauDefi, JetonCadre),
                new UI2TeinteDeRole(UI2Role.BoutonEncoche, JetonCadre),
                new UI2TeinteDeRole(UI2Role.BulleChat, JetonCadre),
                new UI2TeinteDeRole(UI2Role.ChampSaisieMince, JetonCadre),
                new UI2TeinteDeRole(UI2Role.PanneauCadreOrneMince, JetonCadre),
                new UI2TeinteDeRole(UI2Role.CadreAvatarNu, JetonCadre),
                new UI2TeinteDeRole(UI2Role.AnneauSimple, JetonCadre),
                new UI2TeinteDeRole(UI2Role.ChainonBadges, JetonCadre),
                new UI2TeinteDeRole(UI2Role.MedaillonNews, JetonCadre),
                new UI2TeinteDeRole(UI2Role.PastilleBouton, JetonCadre),
            };
        }
    }
}
