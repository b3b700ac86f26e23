/*
 * Classifies each UI image role as structure, meaning-bearing or decor, and places role images
 * according to the current theme density. The static Roles table is filled once through three
 * small factory helpers, and every query reads it. Pose looks up the role's class, compares the
 * current density from UI2Theme against a minimum, and then has UI2Build create the image with the
 * role's tint and sprite. Only decor roles can be skipped. A structure or meaning role is always
 * placed, and if a caller gates one on a density, the error is logged and the image is placed
 * anyway.
 */
namespace SOLVEDEX.UI2
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// Stateless apart from the read-only Roles table, so every member is a pure lookup over that
    /// table, except for Pose, which also reads the theme and creates objects.
    /// </summary>
    public static class UI2Ornaments
    {
        /// <summary>Tag de traçabilité d'un habillage porteur de sens qu'on a tenté de conditionner à une densité.</summary>
        public const string SemanticGatedTag = "UI2_ORNEMENT_PORTEUR_DE_SENS_CONDITIONNE";

        /// <summary>
        /// Classe par role. Un role absent du dictionnaire est traité comme porteur de sens.
        /// </summary>
        private static readonly Dictionary<UI2Role, Declaration> Roles = new Dictionary<UI2Role, Declaration>
            {
                // ----- STRUCTURE -----
                { UI2Role.PanneauFond, Structure() }, { UI2Role.PanneauFondOuvert, Structure() }, { UI2Role.PlaqueBandeau, Structure() }, { UI2Role.PlaqueBandeauOuvert, Structure() },
                { UI2Role.PanneauCadre, Structure() }, { UI2Role.PanneauCadreOrne, Structure() }, { UI2Role.PanneauCadreOrneHaut, Structure() },
                { UI2Role.PanneauEquipe, Structure() }, { UI2Role.LanguetteEquipe, Structure() }, { UI2Role.RubanEquipe, Structure() },
                { UI2Role.CarteFond, Structure() }, { UI2Role.CarteCadre, Structure() }, { UI2Role.CarteCadreEquipe, Structure() },
                { UI2Role.BulleRecompense, Structure() },
                { UI2Role.CouronneVainqueur, Sens() },
                { UI2Role.PileDePieces, Decor(UI2Densite.Riche) },
                { UI2Role.BoutonPrimaire, Structure() }, { UI2Role.BoutonSecondaire, Structure() }, { UI2Role.BoutonSecondairePlein, Structure() },
                { UI2Role.BoutonModeEtroit, Structure() }, { UI2Role.BoutonMini, Structure() },
                { UI2Role.ChampSaisie, Structure() }, { UI2Role.CaseCode, Structure() },
                { UI2Role.Tuile, Structure() },
                { UI2Role.RangListe, Structure() }, { UI2Role.RangListeOuvert, Structure() }, { UI2Role.RangListeCoinContenu, Structure() }, { UI2Role.RangListeCoinContenuOuvert, Structure() },
                { UI2Role.RangListeTrait, Structure() }, { UI2Role.RangListeCoinContenuTrait, Structure() },
                { UI2Role.Onglet, Structure() }, { UI2Role.OngletSoulignement, Structure() },
                { UI2Role.Cartouche, Structure() },
                { UI2Role.CaseEquipement, Structure() },
                { UI2Role.CadrePastille, Structure() }, { UI2Role.CadrePastilleSel, Structure() }, { UI2Role.CadrePastilleMince, Structure() },
                { UI2Role.PlaqueBoutonSombre, Structure() },
                { UI2Role.PlaqueNomMini, Structure() },
                { UI2Role.CadreBiseaute, Structure() },
                { UI2Role.ChampCapsule, Structure() },
                { UI2Role.PlaqueOreilles, Structure() },
                { UI2Role.PlaqueNomLarge, Structure() },
                { UI2Role.PlaqueParcheminMini, Structure() },
                { UI2Role.SurbrillanceBouton, Structure() },
                { UI2Role.ToucheFond, Structure() }, { UI2Role.ToucheCadre, Structure() },
                { UI2Role.CaseCoche, Sens() },
                { UI2Role.TogglePiste, Sens() }, { UI2Role.ToggleBouton, Sens() },
                { UI2Role.ContourActif, Sens() },
                { UI2Role.BasculeActive, Sens() }, { UI2Role.BasculeInactive, Sens() },
                { UI2Role.TuileSelection, Structure() },
                { UI2Role.CadreSaison, Structure() }, { UI2Role.CadreSaisonMince, Structure() }, { UI2Role.CadreSaisonOuvertCellule, Structure() },
                { UI2Role.PanneauChat, Structure() }, { UI2Role.PanneauChatOuvert, Structure() }, { UI2Role.SaisieChat, Structure() },
                { UI2Role.CadreTop10, Structure() }, { UI2Role.TiretPointilleH, Structure() }, { UI2Role.TiretPointilleV, Structure() },
                { UI2Role.CadreHerosClassement, Structure() },
                { UI2Role.CadreGamemode, Structure() },
                { UI2Role.CadreReadycheck, Structure() }, { UI2Role.CadreReadycheckOuvert, Structure() },
                { UI2Role.CadrePopupReglages, Structure() }, { UI2Role.CadrePopupReglagesOuvert, Structure() }, { UI2Role.CadreInterieurReglages, Structure() },
                { UI2Role.CarteMode, Structure() }, { UI2Role.CarteModeSelection, Structure() }, { UI2Role.CarteModeOuvert, Structure() }, { UI2Role.CarteModeSelectionOuvert, Structure() },
                { UI2Role.Bandeau, Structure() },
                { UI2Role.NavFond, Structure() },
                { UI2Role.Tooltip, Structure() },
                { UI2Role.Modale, Structure() }, { UI2Role.VoileModal, Structure() },

                // ----- SENS : progression, rang, niveau, presence, choix, equipe. -----
                { UI2Role.BarreRail, Sens() }, { UI2Role.BarreFill, Sens() },
                { UI2Role.AnneauJauge, Sens() }, { UI2Role.AnneauJaugeFill, Sens() },
                { UI2Role.Sceau, Sens() }, { UI2Role.SceauRang, Sens() }, { UI2Role.SceauRangA, Sens() }, { UI2Role.SceauRangS, Sens() },
                { UI2Role.Pastille, Sens() }, { UI2Role.PastilleVide, Sens() }, { UI2Role.JetonActif, Sens() }, { UI2Role.JetonInactif, Sens() },
                { UI2Role.CouronneHote, Sens() },
                { UI2Role.PastilleAnneau, Sens() }, { UI2Role.PastilleAnneauGris, Sens() }, { UI2Role.EmblemeMatch, Sens() }, { UI2Role.PastilleTeinte, Sens() },
                { UI2Role.EtoileRarete, Sens() },
                { UI2Role.SceauIntact, Sens() },
                { UI2Role.MedaillonRang, Sens() },
                { UI2Role.LigneTitre, Structure() },
                { UI2Role.BarreOnglet, Sens() }, { UI2Role.BarreFiltre, Sens() },
                { UI2Role.RailPiste, Structure() },
                { UI2Role.BarreOngletEclat, Sens() }, { UI2Role.BarreFiltreEclat, Sens() }, { UI2Role.BarreFiltreChaude, Sens() },
                { UI2Role.EtoileSoulignement, Sens() },
                { UI2Role.LigneAdaptative, Decor(UI2Densite.Normal) },
                { UI2Role.BadgePret, Sens() },

                // ----- DECOR : ornement, filigrane, fonds. Retire quand la densite baisse. -----
                // Les coins sont un decor, pas une structure : ils ne dessinent aucun bord.
                { UI2Role.CoinEcran, Decor(UI2Densite.Normal) },
                { UI2Role.CoinCarte, Decor(UI2Densite.Normal) },
                { UI2Role.SeparateurTitre, Decor(UI2Densite.Normal) },
                { UI2Role.SeparateurLigne, Decor(UI2Densite.Normal) },
                { UI2Role.SeparateurFiligrane, Decor(UI2Densite.Normal) },
                { UI2Role.SeparateurLosangeMince, Decor(UI2Densite.Normal) },
                { UI2Role.MedaillonTitre, Decor(UI2Densite.Normal) },
                { UI2Role.EmboutChevron, Decor(UI2Densite.Normal) },
                { UI2Role.PuceLosange, Decor(UI2Densite.Normal) },
                { UI2Role.SeparateurOu, Decor(UI2Densite.Normal) },
                { UI2Role.SeparateurOuMince, Decor(UI2Densite.Normal) },
                { UI2Role.EtoileOrnement, Decor(UI2Densite.Normal) },
                { UI2Role.FleuronBord, Decor(UI2Densite.Riche) },
                { UI2Role.VoluteTitre, Decor(UI2Densite.Normal) },
                { UI2Role.FleuronLibelle, Decor(UI2Densite.Normal) },
                { UI2Role.PlumeSceau, Decor(UI2Densite.Normal) },
                { UI2Role.FleuronSection, Decor(UI2Densite.Normal) },
                { UI2Role.FleuronBout, Decor(UI2Densite.Normal) },
                { UI2Role.AnneauFin, Structure() }, { UI2Role.PoigneeLosange, Structure() },
                { UI2Role.CadreAvatar, Structure() },
                { UI2Role.Silhouette, Sens() },
                { UI2Role.SilhouetteForge, Sens() },
                { UI2Role.TraceEsquisse, Sens() },
                { UI2Role.AnneauVignette, Sens() },
                { UI2Role.RayonLumiere, Decor(UI2Densite.Normal) },
                { UI2Role.OmbreSol, Decor(UI2Densite.Normal) },
                { UI2Role.AnneauxOrbite, Decor(UI2Densite.Normal) },
                { UI2Role.AnneauRotation, Decor(UI2Densite.Normal) },
                { UI2Role.Rayons, Decor(UI2Densite.Normal) },
                { UI2Role.FondEcranTitre, Structure() }, { UI2Role.FondEcranMeta, Structure() }, { UI2Role.FondEcranHub, Structure() }, { UI2Role.FondEcranAccueil, Structure() },
                { UI2Role.FondEcranClassement, Structure() }, { UI2Role.FondEcranLobby, Structure() }, { UI2Role.FondEcranRejoindre, Structure() },
                { UI2Role.HaloSelection, Sens() },
                { UI2Role.HaloSelectionRect, Sens() },
                { UI2Role.Poussiere, Decor(UI2Densite.Riche) },
                { UI2Role.SpinnerRecherche, Sens() }, { UI2Role.VignetteAleatoire, Sens() }, { UI2Role.PortraitIndisponible, Sens() },
                { UI2Role.Podium, Structure() }, { UI2Role.Socle, Structure() }, { UI2Role.SocleBas, Structure() }, { UI2Role.SocleAccueil, Structure() },
                { UI2Role.PlaqueLancer, Structure() },
                { UI2Role.SegmentRepos, Structure() }, { UI2Role.SegmentSelection, Structure() },
                { UI2Role.RectanglePlein, Structure() }, { UI2Role.RectangleOuvert, Structure() }, { UI2Role.RectangleEquerres, Structure() },
                { UI2Role.BoiteCreation, Structure() },
                { UI2Role.CaseGrille, Structure() }, { UI2Role.CaseGrilleSelection, Structure() },
                { UI2Role.BadgeTouche, Structure() },
                { UI2Role.RegleNav, Structure() },
                { UI2Role.BarreXpFill, Sens() },
                { UI2Role.CaseRecompense, Structure() }, { UI2Role.CaseRecompenseOuverte, Structure() },
                { UI2Role.EtiquettePetite, Structure() }, { UI2Role.FanionPremium, Structure() }, { UI2Role.AnneauDefi, Structure() },
                { UI2Role.MedaillonLaurier, Structure() },
                { UI2Role.BoutonNuit, Structure() },
                { UI2Role.BadgeToucheMini, Structure() },
                { UI2Role.NoeudPalier, Sens() },
                { UI2Role.DisqueMedaillon, Sens() },
                { UI2Role.BoutonClaimActif, Sens() }, { UI2Role.BoutonClaimDormant, Sens() },
                { UI2Role.BoutonEquiper, Structure() }, { UI2Role.BoutonEquiperMince, Structure() },
                { UI2Role.BoutonEquiperDetail, Structure() }, { UI2Role.BoutonEquiperMincePlein, Structure() },
                { UI2Role.OrnementObjectif, Decor(UI2Densite.Normal) },
                { UI2Role.PlaquePremium, Structure() },
                { UI2Role.CouronneNiveau, Structure() },
                { UI2Role.FiletLosange, Decor(UI2Densite.Normal) },
                { UI2Role.BarreRailMince, Structure() },
                { UI2Role.BarreFillMince, Sens() }, { UI2Role.BarreXpFillMince, Sens() },
                { UI2Role.PlaqueParcheminMince, Structure() }, { UI2Role.CartoucheMince, Structure() },
                { UI2Role.EtoileGemme, Decor(UI2Densite.Normal) },
                { UI2Role.SceauRuban, Sens() },
                { UI2Role.BoutonEncoche, Structure() },
                { UI2Role.BulleChat, Structure() },
                { UI2Role.CadreItem, Structure() },
                { UI2Role.PlaqueJade, Structure() },
                { UI2Role.PlaqueOreillesMince, Structure() },
                { UI2Role.ChampSaisieMince, Structure() },
                { UI2Role.PanneauCadreOrneMince, Structure() },
                { UI2Role.BoutonRosette, Structure() },
                { UI2Role.AnneauMode, Sens() },
                { UI2Role.MedaillonBadge, Sens() },
                { UI2Role.SilhouetteCamee, Sens() },
                { UI2Role.CadreAvatarNu, Sens() },
                { UI2Role.LaurierBranches, Decor(UI2Densite.Normal) },
                { UI2Role.DisqueAvatar, Structure() },
                { UI2Role.SoulignementOrne, Structure() },
                { UI2Role.SceauModale, Decor(UI2Densite.Normal) },
                { UI2Role.TasOr, Sens() },
                { UI2Role.IllustrationNewsSaison, Sens() },
                { UI2Role.IllustrationNewsPatch, Sens() },
                { UI2Role.AnneauSimple, Sens() },
                { UI2Role.MotifDamasse, Decor(UI2Densite.Normal) },
                { UI2Role.CadreVitrine, Decor(UI2Densite.Normal) },
                { UI2Role.ChainonBadges, Decor(UI2Densite.Normal) },
                { UI2Role.CoinModale, Decor(UI2Densite.Normal) },
                { UI2Role.MedaillonNews, Decor(UI2Densite.Normal) },
                { UI2Role.PastilleBouton, Decor(UI2Densite.Normal) },
                { UI2Role.RosaceTitre, Decor(UI2Densite.Normal) },
                { UI2Role.LaurierTabteam, Decor(UI2Densite.Normal) },
            };

        /// <summary>
        /// Factory for structure entries; the minimum is fixed at Sobre because only decor entries
        /// are ever gated on density.
        /// </summary>
        private static Declaration Structure()
        {
            return new Declaration(UI2Classe.Structure, UI2Densite.Sobre);
        }

        /// <summary>
        /// Factory for meaning-bearing entries; like Structure, it pins the minimum to Sobre so
        /// DensiteMinimale and Pose never treat it as gated.
        /// </summary>
        private static Declaration Sens()
        {
            return new Declaration(UI2Classe.Sens, UI2Densite.Sobre);
        }

        /// <summary>
        /// The only factory that takes a minimum, so decor is the only class whose stored mini
        /// varies from entry to entry, for example Normal for CoinEcran and Riche for Poussiere.
        /// </summary>
        private static Declaration Decor(UI2Densite mini)
        {
            return new Declaration(UI2Classe.Decor, mini);
        }

        /// <summary>La classe du role. Un role non declare est traité comme porteur de sens : il n'est jamais retiré par la densité.</summary>
        public static UI2Classe Classe(UI2Role role)
        {
            // A lookup miss leaves this at its default and falls through to the Sens branch, so a
            // role added to the enum but not to the table is never dropped at low density.
            Declaration declaration;
            return Roles.TryGetValue(role, out declaration) ? declaration.classe : UI2Classe.Sens;
        }

        /// <summary>
        /// The icon parameter is not read; every icon reports Sens and is therefore never filtered
        /// out by density.
        /// </summary>
        public static UI2Classe Classe(UI2Icon icone)
        {
            // Aucune icône du catalogue n'est de DECOR pur aujourd'hui.
            return UI2Classe.Sens;
        }

        /// <summary>
        /// Built on Classe, so an undeclared role returns false here and is always placed by Pose.
        /// </summary>
        public static bool EstDecoratif(UI2Role role)
        {
            return Classe(role) == UI2Classe.Decor;
        }

        /// <summary>
        /// Returns true for declared Sens entries and also for any role missing from the table,
        /// because Classe falls back to Sens; use EstDeclare to tell the two apart.
        /// </summary>
        public static bool EstPorteurDeSens(UI2Role role)
        {
            return Classe(role) == UI2Classe.Sens;
        }

        /// <summary>
        /// The only query that reports presence in the table itself, which Classe and
        /// EstPorteurDeSens hide behind the Sens fallback.
        /// </summary>
        public static bool EstDeclare(UI2Role role)
        {
            return Roles.ContainsKey(role);
        }

        /// <summary>La densité minimale d'un rôle. Les décors y répondent ; pour un structure ou un sens, la valeur n'a pas de sens et renvoie Sobre.</summary>
        public static UI2Densite DensiteMinimale(UI2Role role)
        {
            // Filled by TryGetValue; it is only read after a successful lookup.
            Declaration declaration;
            // Two conditions must both hold to return the stored value: the role is declared and
            // its class is Decor. For example, PileDePieces returns Riche, while BarreFill (Sens)
            // and any undeclared role return Sobre.
            return Roles.TryGetValue(role, out declaration) && declaration.classe == UI2Classe.Decor ? declaration.mini : UI2Densite.Sobre;
        }

        /// <summary>Les rôles déclarés de décor, puis ceux porteurs de sens.</summary>
        public static IEnumerable<UI2Role> RolesDecoratifs { get { return RolesDeClasse(UI2Classe.Decor); } }
        /// <summary>
        /// Unlike EstPorteurDeSens, this lists only roles declared as Sens in the table; undeclared
        /// roles that Classe treats as Sens do not appear.
        /// </summary>
        public static IEnumerable<UI2Role> RolesPorteursDeSens { get { return RolesDeClasse(UI2Classe.Sens); } }

        /// <summary>
        /// Filters the table by class with a linear scan. The result is a fresh list on each call,
        /// so the two properties above allocate every time they are read.
        /// </summary>
        private static IEnumerable<UI2Role> RolesDeClasse(UI2Classe classe)
        {
            // Collects into a list instead of yielding, so callers get a snapshot that does not
            // depend on later enumeration of Roles.
            List<UI2Role> resultat = new List<UI2Role>();
            // Follows Dictionary enumeration order, which is not a documented order, so callers
            // should not rely on the sequence of returned roles.
            foreach (KeyValuePair<UI2Role, Declaration> entree in Roles)
            {
                // Exact class match. Structure entries are never returned by either public
                // property, since only Decor and Sens are requested.
                if (entree.Value.classe == classe)
                {
                    resultat.Add(entree.Key);
                }
            }
            return resultat;
        }

        /// <summary>Vraie si un ornement de densité <paramref name="mini"/> doit être posé à la densité <paramref name="courante"/>.</summary>
        public static bool DoitEtrePose(UI2Densite courante, UI2Densite mini)
        {
            // Compares the underlying integer values of the two densities, and equal values count
            // as reached. For example, if courante casts to 1 and mini to 1, the result is true;
            // if courante is 0 and mini is 1, the result is false.
            return (int)courante >= (int)mini;
        }

        /// <summary>
        /// Pose l'image d'un rôle. Un rôle de structure ou de sens est toujours posé ; conditionné à une densité, il est signalé en erreur puis posé quand même.
        /// Un rôle de décor n'est posé que si la densité courante atteint son minimum.
        /// </summary>
        public static Image Pose(RectTransform cible, UI2Role role, UI2Densite mini, string nom = null, Color? teinte = null)
        {
            // The first branch applies to any non-decor role, undeclared ones included, that a
            // caller tried to gate on a density other than Sobre. It only logs and does not
            // return, so control falls through to the image creation below.
            if (!EstDecoratif(role) && mini != UI2Densite.Sobre)
            {
                // The message is built from the tag constant plus the role, its class and the
                // requested minimum, so it can be searched by tag in the logs. The placement still
                // happens after it.
                UnityEngine.Debug.LogError("[BBBUI2] "
                    + SemanticGatedTag
                    + " role=" + role
                    + " classe=" + Classe(role)
                    + " mini=" + mini
                    + " consequence=pose-quand-meme-le-sens-ne-se-conditionne-pas");
            }
            else if (EstDecoratif(role) && !DoitEtrePose(UI2Theme.DensiteCourante, mini))
            {
                // Only a decor role below the current density reaches this return, so callers that
                // pass a decor role must handle a null Image. Non-decor roles always get an object
                // back.
                return null;
            }
            // A null or empty name falls back to the enum name of the role, and a null tint falls
            // back to the theme's tint for that role. The sprite always comes from the theme, with
            // no override.
            return UI2Build.CreateImage(string.IsNullOrEmpty(nom) ? role.ToString() : nom, cible,
                teinte ?? UI2Theme.Teinte(role), UI2Theme.Sprite(role));
        }

        /// <summary>
        /// The convenience overload. It takes the minimum from the table instead of from the
        /// caller.
        /// </summary>
        public static Image Pose(RectTransform cible, UI2Role role, string nom = null, Color? teinte = null)
        {
            // DensiteMinimale returns Sobre for every non-decor role, so this path never triggers
            // the error log. Decor roles are gated on their declared minimum, for example Riche
            // for FleuronBord.
            return Pose(cible, role, DensiteMinimale(role), nom, teinte);
        }

        /// <summary>
        /// A value type holding a table entry; a copy obtained through TryGetValue can be changed
        /// without affecting the table.
        /// </summary>
        public struct Declaration
        {
            /// <summary>
            /// Decides whether density filtering applies at all; only Decor enables it.
            /// </summary>
            public UI2Classe classe;
            /// <summary>
            /// Meaningful only when classe is Decor. Non-decor entries built by the factories
            /// always hold Sobre here.
            /// </summary>
            public UI2Densite mini;

            /// <summary>
            /// Both fields must be assigned before the constructor returns, since a struct
            /// constructor has to initialise every field.
            /// </summary>
            public Declaration(UI2Classe classe, UI2Densite mini)
            {
                this.classe = classe;
                this.mini = mini;
            }
        }
    }
}
