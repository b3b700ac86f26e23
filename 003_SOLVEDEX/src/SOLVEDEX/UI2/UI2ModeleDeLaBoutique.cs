using System;
using System.Collections.Generic;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le modèle de la boutique 2.0.
    ///
    /// Il décide du contenu. La scène, elle, n'a plus qu'à bâtir ce qu'on lui
    /// dit de bâtir :
    ///
    ///     - l'ordre des rayons, des étagères et des cartes,
    ///     - ce qu'on a le droit de faire d'une carte, et la raison sinon.
    /// </summary>
    public static class UI2ModeleDeLaBoutique
    {
        /// <summary>
        /// Les rayons. L'ordre, c'est l'ordre à l'écran :
        /// <c>[ Q ] ... [ E ]</c>.
        /// </summary>
        public enum Rayon
        {
            ALaUne,
            OffresDuJour,
            Sets,
            Credits
        }

        /// <summary>
        /// L'ordre dans lequel <c>[ Q ]</c> et <c>[ E ]</c> tournent les rayons.
        /// </summary>
        public static readonly Rayon[] Rayons =
        {
            Rayon.ALaUne,
            Rayon.OffresDuJour,
            Rayon.Sets,
            Rayon.Credits
        };

        /// <summary>
        /// Le nombre de cartes que porte une étagère.
        /// </summary>
        public const int ParPlateau = 4;

        /// <summary>
        /// La vitrine des cristaux n'a que trois cases : trois packs côte à côte.
        /// </summary>
        public const int VitrineEnCreditsMax = 3;

        /// <summary>Le titre d'un rayon : la clé figée et la clé repli.</summary>
        public static string TermeDuRayon(Rayon r)
        {
            // Any value not listed, including ALaUne, falls to the default key, so a new rayon
            // shows as Featured until it gets its own case here, in RepliDuRayon and in
            // GlypheDuRayon.
            switch (r)
            {
                case Rayon.OffresDuJour: return "ui2_bq_rayon_offres";
                case Rayon.Sets: return "ui2_bq_rayon_sets";
                case Rayon.Credits: return "ui2_bq_rayon_credits";
                default: return "ui2_bq_rayon_une";
            }
        }

        public static string RepliDuRayon(Rayon r)
        {
            switch (r)
            {
                case Rayon.OffresDuJour: return "Daily offers";
                case Rayon.Sets: return "Sets";
                case Rayon.Credits: return "Credits";
                default: return "Featured";
            }
        }

        /// <summary>
        /// Le nom du glyphe posé à côté du titre du rayon.
        /// </summary>
        public static string GlypheDuRayon(Rayon r)
        {
            switch (r)
            {
                case Rayon.OffresDuJour: return "Clock";
                case Rayon.Sets: return "Gift";
                case Rayon.Credits: return "Diamond";
                default: return "Star";
            }
        }

        /// <summary>
        /// Le rayon d'à côté. Le tour boucle.
        /// </summary>
        public static Rayon Voisin(Rayon r, int sens)
        {
            int n = Rayons.Length;
            // Math.Sign clamps any step to one rayon, so sens = 5 moves like 1 and 0 stays put; a
            // negative remainder is wrapped back, e.g. ALaUne with sens -1 gives -1, then 3, which
            // is Credits.
            int i = ((int)r + Math.Sign(sens)) % n;
            while (i < 0) i += n;
            // Indexing Rayons by the enum value assumes the array lists the rayons in declaration
            // order; reordering one without the other would shift every neighbour.
            return Rayons[i];
        }

        /// <summary>
        /// Peut-on essayer l'article sur la créature ?
        ///
        /// Un cosmétique, hors pièce de studio — ou une pièce de studio possédée.
        /// </summary>
        public static bool SEssaieSurLaCreature(UI2Boutique.Article a, bool possede)
            => a.support == UI2Boutique.SupportDArticle.Cosmetique3D
               && (a.nature != UI2Boutique.NatureDArticle.PieceDeStudio || possede);

        /// <summary>
        /// L'article est-il une pièce portable qui monte sur la créature ?
        /// </summary>
        public static bool SeBasculeSurLaCreature(UI2Boutique.Article a)
        {
            // An article without a reference can never be worn, whatever its support or nature.
            if (string.IsNullOrEmpty(a.reference)) return false;

            // Une pièce de studio générée : sa famille se lit dans son descripteur.
            if (a.nature == UI2Boutique.NatureDArticle.PieceDeStudio
                && UI2Cosmetiques.EstUnePieceGeneree(a.reference))
            {
                // A generated studio piece is judged by its descriptor's category alone, before
                // the support check, so it can be portable even when its support is not
                // Cosmetique.
                return UI2PiecesDeStudio.DescripteurPublic(a.reference, out UI2ContenuDescripteur d, out string cat)
                    && EstUneFamillePortable(cat);
            }

            if (a.support != UI2Boutique.SupportDArticle.Cosmetique3D) return false;
            // Generated pieces whose nature is not PieceDeStudio are refused here instead of being
            // looked up as ordinary cosmetics.
            if (UI2Cosmetiques.EstUnePieceGeneree(a.reference)) return false;

            if (!UI2Stubs.TryGetCosmetique(a.reference, out UI2Stubs.Cosmetique c)) return false;
            return EstUneFamillePortable(c.categorie);
        }

        /// <summary>
        /// L'article peut-il s'essayer sur la page d'aperçu ?
        /// </summary>
        public static bool SEssaieSurLaPage(UI2Boutique.Article a, bool possede)
        {
            if (a.nature == UI2Boutique.NatureDArticle.PieceDeStudio
                && UI2Cosmetiques.EstUnePieceGeneree(a.reference))
            {
                // An unowned generated piece can only be tried if its template is already resident
                // or on disk; owning it drops that requirement.
                if (!possede) return SEssaieSiResidente(a, false);
                return SeBasculeSurLaCreature(a);
            }
            return SEssaieSurLaCreature(a, possede);
        }

        /// <summary>
        /// La même question, en tenant compte de l'intention du clic.
        /// </summary>
        public static bool SEssaieSurLaPage(UI2Boutique.Article a, bool possede, bool cliquee)
        {
            // On a click the answer depends on the template being resident, in flight or ready, so
            // a click can start a try-on that a plain page visit would refuse.
            if (cliquee && SeBasculeAuClic(a))
                return PieceCliqueeViendra(a.reference);
            return SEssaieSurLaPage(a, possede);
        }

        /// <summary>
        /// La carte bascule-t-elle sur la créature au clic ?
        /// </summary>
        public static bool SeBasculeAuClic(UI2Boutique.Article a)
            => a.nature == UI2Boutique.NatureDArticle.PieceDeStudio
               && UI2Cosmetiques.EstUnePieceGeneree(a.reference)
               && SeBasculeSurLaCreature(a);

        /// <summary>
        /// La pièce cliquée viendra-t-elle : résidente, en vol ou prête.
        /// </summary>
        /// <param name="reference">Le codename, jamais <c>Article.referenceRemise</c>.</param>
        public static bool PieceCliqueeViendra(string reference)
        {
            // A resident template answers yes before the state is even read.
            if (UI2GabaritsDeCreations.GabaritResident(reference) != null) return true;
            var etat = UI2GabaritsDeCreations.EtatDe(reference);
            return etat == UI2GabaritsDeCreations.Etat.EnVol
                || etat == UI2GabaritsDeCreations.Etat.Prete;
        }

        /// <summary>
        /// La tenue qui remplace la précédente au moment où cet article devient
        /// celui de la page.
        /// </summary>
        public static UI2Tenue TenueDeLaBascule(string creature, UI2Boutique.Article a)
            => TenueDeLaBascule(creature, a.reference);

        /// <param name="reference">Le codename, jamais <c>Article.referenceRemise</c>.</param>
        public static UI2Tenue TenueDeLaBascule(string creature, string reference)
            => UI2Cosmetiques.EstUnePieceGeneree(reference)
                ? UI2Tenue.DeAvecLaPieceDeStudio(creature, reference)
                : UI2Tenue.DeAvec(creature, reference);

        /// <summary>
        /// Une pièce de studio non possédée, portable, dont le gabarit est
        /// résident ou déjà sur le disque : l'aperçu proposera son essayage.
        /// </summary>
        public static bool SEssaieSiResidente(UI2Boutique.Article a, bool possede)
            => !possede
               && a.nature == UI2Boutique.NatureDArticle.PieceDeStudio
               && UI2Cosmetiques.EstUnePieceGeneree(a.reference)
               && SeBasculeSurLaCreature(a)
               && (UI2GabaritsDeCreations.GabaritResident(a.reference) != null
                   || UI2GabaritsDeCreations.SurLeDisque(a.reference));

        /// <summary>
        /// Comparison ignores case, so "Hats" and "HATS" count, but the singular "hat" does not,
        /// unlike FamilleDeLaCategorie.
        /// </summary>
        public static bool EstUneFamillePortable(string categorie)
            => string.Equals(categorie, "hats", StringComparison.OrdinalIgnoreCase)
               || string.Equals(categorie, "glasses", StringComparison.OrdinalIgnoreCase)
               || string.Equals(categorie, "shoes", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Une récompense s'anime-t-elle sur le plateau ?
        ///
        /// Il faut une récompense dont le kind est filmé et une entrée avec sa clé.
        /// </summary>
        public static bool EstUnEffetFilme(UI2Boutique.Article a, out string kind, out string cle)
        {
            // Both outputs are null whenever the method returns false.
            kind = null;
            cle = null;

            // Both the article's reward family and the entry's kind must be filmed; a studio piece
            // sold as a reward never animates.
            if (a.support != UI2Boutique.SupportDArticle.Recompense
                || UI2OffresDeRecompenses.EstUnePieceDeStudio(a)
                || !SOLVEDEX.Recompenses.ApercusEnJeu.EstFilme(a.familleDeRecompense))
                return false;

            var entree = UI2OffresDeRecompenses.Entree(a);
            if (entree == null
                || string.IsNullOrEmpty(entree.cle)
                || !SOLVEDEX.Recompenses.ApercusEnJeu.EstFilme(entree.kind))
                return false;

            kind = entree.kind;
            cle = entree.cle;
            return true;
        }

        public static bool EstDuStudio(UI2Boutique.Article a)
            => a.nature == UI2Boutique.NatureDArticle.PieceDeStudio;

        // ------------------------------------------------------------------
        //  La composition — qui va avec quoi
        // ------------------------------------------------------------------

        /// <summary>
        /// Comment une étagère pose ses articles.
        /// </summary>
        public enum GenreDEtagere
        {
            Rotation,
            Studio,
            VitrineEnCredits,
            Set
        }

        /// <summary>Une étagère : de quoi l'écrire, et de quoi garnir un plateau.</summary>
        public sealed class Etagere
        {
            public GenreDEtagere genre;

            /// <summary>La clé du titre de l'étagère.</summary>
            public string terme;

            /// <summary>Le titre repli, pour une étagère sans clé à afficher.</summary>
            public string repli;

            /// <summary>La clé du titre de la rangée.</summary>
            public string termeLigne;

            public string repliLigne;
            public UI2Boutique.SetDeLEtagere set;
            public readonly List<UI2Boutique.Article> articles = new List<UI2Boutique.Article>();
        }

        /// <summary>Le contenu d'un rayon, étagère par étagère.</summary>
        public sealed class Composition
        {
            public Rayon rayon;

            /// <summary>
            /// Une carte mise en avant à part, hors étagère.
            /// </summary>
            public bool aUneVedette;

            public UI2Boutique.Article vedette;
            public readonly List<Etagere> etageres = new List<Etagere>();

            public int NombreDeCartes
            {
                get
                {
                    // The featured card counts as one, so a rayon holding only a vedette is not
                    // Vide.
                    int n = aUneVedette ? 1 : 0;
                    for (int i = 0; i < etageres.Count; i++) n += etageres[i].articles.Count;
                    return n;
                }
            }

            /// <summary>
            /// Un rayon qui n'a rien à montrer.
            /// </summary>
            public bool Vide => NombreDeCartes == 0;
        }

        /// <summary>
        /// <b>À la une</b> : la première tête de la rotation en vedette, puis
        /// l'étagère de la rotation et celle du studio.
        /// </summary>
        public static Composition ComposerALaUne(IList<UI2Boutique.Article> rotation)
        {
            var r = new Composition { rayon = Rayon.ALaUne };
            var etagereDuJour = new Etagere
            {
                genre = GenreDEtagere.Rotation,
                terme = "ui2_bq_etagere_rotation",
                repli = "Daily rotation",
                termeLigne = "ui2_bq_etagere_rotation_ligne",
                repliLigne = "accessories"
            };
            var etagereDesStudios = NouvelleEtagereDuStudio(
                "ui2_bq_etagere_studio_ligne", "creations");

            if (rotation != null)
            {
                for (int i = 0; i < rotation.Count; i++)
                {
                    UI2Boutique.Article a = rotation[i];
                    // Studio pieces never become the featured card, even when they head the
                    // rotation.
                    if (EstDuStudio(a))
                    {
                        // Articles beyond the fourth on a shelf are dropped silently rather than
                        // spilling onto another shelf.
                        if (etagereDesStudios.articles.Count < ParPlateau)
                            etagereDesStudios.articles.Add(a);
                    }
                    else if (!r.aUneVedette)
                    {
                        // La première tête devient la carte mise en avant.
                        r.aUneVedette = true;
                        r.vedette = a;
                    }
                    else if (etagereDuJour.articles.Count < ParPlateau)
                        etagereDuJour.articles.Add(a);
                }
            }

            // Shelves left empty are skipped by Ajouter, so an empty rotation yields a composition
            // with no shelves and no vedette.
            Ajouter(r, etagereDuJour);
            Ajouter(r, etagereDesStudios);
            return r;
        }

        /// <summary>
        /// <b>Offres du jour</b> : la vitrine des packs en cristaux, dans l'ordre
        /// du serveur, puis l'étagère du studio et celle de la rotation.
        /// </summary>
        public static Composition ComposerOffresDuJour(
            IList<UI2Boutique.Article> recompenses, IList<UI2Boutique.Article> rotation)
        {
            var r = new Composition { rayon = Rayon.OffresDuJour };
            var vitrine = new Etagere
            {
                genre = GenreDEtagere.VitrineEnCredits,
                terme = "ui2_bq_etagere_vitrine",
                repli = "Daily showcase",
                termeLigne = "ui2_bq_etagere_vitrine_ligne",
                repliLigne = "in credits"
            };
            if (recompenses != null)
            {
                // The loop stops after three accepted packs; rejected entries do not use up a
                // slot, so the vitrine keeps server order among the accepted ones.
                for (int i = 0; i < recompenses.Count && vitrine.articles.Count < VitrineEnCreditsMax; i++)
                {
                    UI2Boutique.Article a = recompenses[i];
                    // Seuls les packs payants en cristaux, hors set, vont dans la vitrine.
                    if (a.monnaie != UI2Boutique.Monnaie.CristalViolet || a.prix <= 0) continue;
                    if (!string.IsNullOrEmpty(a.setDeLEtagere)) continue;
                    vitrine.articles.Add(a);
                }
            }

            var etagereDesStudios = NouvelleEtagereDuStudio(
                "ui2_bq_etagere_studio_ligne_pieces", "in Coins");

            var etagereDuJour = new Etagere
            {
                genre = GenreDEtagere.Rotation,
                terme = "ui2_bq_etagere_rotation",
                repli = "Daily rotation",
                termeLigne = "ui2_bq_etagere_rotation_ligne",
                repliLigne = "accessories"
            };

            if (rotation != null)
            {
                for (int i = 0; i < rotation.Count; i++)
                {
                    UI2Boutique.Article a = rotation[i];
                    if (EstDuStudio(a))
                    {
                        if (etagereDesStudios.articles.Count < ParPlateau)
                            etagereDesStudios.articles.Add(a);
                    }
                    else if (etagereDuJour.articles.Count < ParPlateau + 1)
                        etagereDuJour.articles.Add(a);
                }
            }

            // Shelf order here is the screen order: vitrine, studio, then rotation.
            Ajouter(r, vitrine);
            Ajouter(r, etagereDesStudios);
            Ajouter(r, etagereDuJour);
            return r;
        }

        /// <summary>
        /// <b>Sets</b> : une étagère par set non vide, titrée dans la langue.
        /// </summary>
        public static Composition ComposerSets(IList<UI2Boutique.SetDeLEtagere> sets, string langue)
        {
            var r = new Composition { rayon = Rayon.Sets };
            if (sets == null) return r;

            for (int i = 0; i < sets.Count; i++)
            {
                UI2Boutique.SetDeLEtagere s = sets[i];
                // A null set or one without pieces gets no shelf, so sets with content keep their
                // relative order.
                if (s == null || s.pieces.Count == 0) continue;

                var etagere = new Etagere
                {
                    genre = GenreDEtagere.Set,
                    terme = null,
                    repli = s.Titre(langue),
                    termeLigne = "ui2_bq_etagere_set_ligne",
                    repliLigne = "set",
                    set = s
                };
                etagere.articles.AddRange(s.pieces);
                r.etageres.Add(etagere);
            }
            return r;
        }

        /// <summary>Le contenu d'un rayon, d'après la réponse en vigueur.</summary>
        public static Composition Composer(Rayon rayon, string langue)
        {
            switch (rayon)
            {
                case Rayon.OffresDuJour:
                    return ComposerOffresDuJour(UI2Boutique.Recompenses, UI2Boutique.Rotation);
                case Rayon.Sets:
                    return ComposerSets(UI2Boutique.EtagereDesSets, langue);
                case Rayon.Credits:
                    // Le rayon des packs est mis en scène par la scène elle-même.
                    return new Composition { rayon = Rayon.Credits };
                default:
                    return ComposerALaUne(UI2Boutique.Rotation);
            }
        }

        /// <summary>
        /// L'étagère du Studio du jour.
        /// </summary>
        static Etagere NouvelleEtagereDuStudio(string termeLigne, string repliLigne)
            => new Etagere
            {
                genre = GenreDEtagere.Studio,
                terme = "ui2_bq_etagere_studio",
                repli = "Studio of the day",
                termeLigne = termeLigne,
                repliLigne = repliLigne
            };

        static void Ajouter(Composition c, Etagere e)
        {
            if (e.articles.Count > 0) c.etageres.Add(e);
        }

        // ------------------------------------------------------------------
        //  La fiche — ce qu'il en est, et ce qu'on a le droit d'en faire
        // ------------------------------------------------------------------

        /// <summary>
        /// Ce qu'il en est de l'objet pour ce joueur, maintenant.
        /// </summary>
        public enum EtatDeLaFiche
        {
            EnVente,
            PasAssez,
            Possede,
            Equipe,

            /// <summary>Pas acquis, gratuit, et livré par un palier du Pass :
            /// aucun verbe d'achat, le bouton mène au Pass.</summary>
            GratuitAuPasse,

            /// <summary>
            /// Sans prix, hors vente ou refusé : le bouton s'annonce sans agir.
            /// </summary>
            Indisponible,

            /// <summary>La connexion manque : l'achat attend.</summary>
            HorsLigne
        }

        /// <summary>
        /// Ce que la fiche offre.
        /// </summary>
        public enum ActionDeLaFiche
        {
            Aucune,
            Acheter,

            /// <summary>« Solde insuffisant » ouvre la boucle qui achète.</summary>
            Recharger,
            Equiper,

            /// <summary>
            /// Un objet déjà équipé et ajustable : le verbe renvoie au panneau
            /// <i>Ajuster</i>, pas à un achat.
            /// </summary>
            Ajuster,

            /// <summary>Un gratuit du Pass : le geste mène au Pass.</summary>
            VoirAuPasse
        }

        /// <summary>
        /// La colonne de droite de la fiche.
        /// </summary>
        public struct Fiche
        {
            public EtatDeLaFiche etat;
            public ActionDeLaFiche action;

            /// <summary>
            /// L'état que la couche Prix affiche.
            /// </summary>
            public UI2Prix.Etat prix;

            /// <summary>
            /// Si le clic sur le bouton doit agir.
            /// </summary>
            public bool actionActive;

            /// <summary>Le manque, en unités de la monnaie.</summary>
            public int manque;
            public UI2Boutique.Monnaie monnaie;

            /// <summary>
            /// Le palier du Pass qui livre l'objet, pour
            /// <see cref="EtatDeLaFiche.GratuitAuPasse"/>.
            /// </summary>
            public int palier;

            /// <summary>
            /// La clé de la raison d'un refus, ou vide.
            /// </summary>
            public string raison;
        }

        /// <summary>
        /// Juge la fiche d'un objet : son état, l'action offerte et si elle agit.
        /// </summary>
        public static Fiche JugerLaFiche(UI2Boutique.Monnaie monnaie, int prix, int solde, bool possede, bool equipe,
            bool ajustable, UI2SourcesDesObjets.SourceDObjet source, bool enVente, bool horsLigne, string refus)
        {
            // A null refusal becomes empty so later tests and callers never meet null.
            var f = new Fiche { monnaie = monnaie, raison = refus ?? string.Empty };

            // Ownership wins over every other state, including offline and refusals; an equipped
            // item that cannot be adjusted offers no action.
            if (possede)
            {
                f.etat = equipe ? EtatDeLaFiche.Equipe : EtatDeLaFiche.Possede;
                f.action = equipe
                    ? (ajustable ? ActionDeLaFiche.Ajuster : ActionDeLaFiche.Aucune)
                    : ActionDeLaFiche.Equiper;
                f.prix = UI2Prix.Etat.Possede;
                f.actionActive = f.action != ActionDeLaFiche.Aucune;
                return f;
            }

            // Only an item not on sale, from a non-premium Pass tier above zero, goes to the Pass;
            // the same item on sale follows the purchase path.
            if (!enVente && source.palier > 0 && !source.premium
                && source.destination == UI2SourcesDesObjets.Destination.Passe)
            {
                f.etat = EtatDeLaFiche.GratuitAuPasse;
                f.action = ActionDeLaFiche.VoirAuPasse;
                f.prix = UI2Prix.Etat.GratuitAuPasse;
                f.palier = source.palier;
                f.actionActive = true;
                return f;
            }

            f.prix = UI2Prix.Etat.EnVente;
            // Offline is checked before the balance, so a short balance offline still reads
            // HorsLigne, with no shortfall computed.
            if (horsLigne)
            {
                f.etat = EtatDeLaFiche.HorsLigne;
                f.action = ActionDeLaFiche.Acheter;
                f.actionActive = false;
                return f;
            }

            // Shortfall comes before refusal and the on-sale test, so an item both refused and too
            // expensive shows PasAssez. Example: price 500, balance -20 gives a shortfall of 500,
            // since a negative balance counts as zero.
            if (prix > 0 && solde < prix)
            {
                f.manque = prix - Math.Max(0, solde);
                f.prix = UI2Prix.Etat.PasAssez;
                f.etat = EtatDeLaFiche.PasAssez;
                // Seuls les cristaux se rechargent.
                bool enCristaux = monnaie == UI2Boutique.Monnaie.CristalViolet;
                f.action = enCristaux ? ActionDeLaFiche.Recharger : ActionDeLaFiche.Acheter;
                // Coins have no top-up, so a coin shortfall still shows Acheter but the button
                // does nothing.
                f.actionActive = enCristaux;
                return f;
            }

            if (!string.IsNullOrEmpty(refus) || prix <= 0 || !enVente)
            {
                f.etat = EtatDeLaFiche.Indisponible;
                f.action = ActionDeLaFiche.Acheter;
                f.actionActive = false;
                // A refusal key is always filled here: the caller's key, otherwise
                // "achat_sans_prix", even when the cause was only not being on sale.
                if (string.IsNullOrEmpty(f.raison)) f.raison = "achat_sans_prix";
                return f;
            }

            f.etat = EtatDeLaFiche.EnVente;
            f.action = ActionDeLaFiche.Acheter;
            f.actionActive = true;
            return f;
        }

        /// <summary>
        /// La clé du verbe du bouton.
        /// </summary>
        public static string TermeDeLAction(ActionDeLaFiche a)
        {
            switch (a)
            {
                case ActionDeLaFiche.Recharger: return "ui2_bq_action_recharger";
                case ActionDeLaFiche.Equiper: return "ui2_bq_action_equiper";
                case ActionDeLaFiche.Ajuster: return "ui2_bq_action_ajuster";
                case ActionDeLaFiche.VoirAuPasse: return "ui2_bq_action_voir_au_passe";
                default: return "ui2_boutique_acheter";
            }
        }

        /// <summary>
        /// La prose du verbe : le repli du bouton.
        /// </summary>
        public static string RepliDeLAction(ActionDeLaFiche a)
        {
            switch (a)
            {
                case ActionDeLaFiche.Recharger: return "TOP UP";
                case ActionDeLaFiche.Equiper: return "EQUIP";
                case ActionDeLaFiche.Ajuster: return "ADJUST";
                case ActionDeLaFiche.VoirAuPasse: return "SEE IN PASS";
                default: return "BUY";
            }
        }

        /// <summary>
        /// Le prix rejoint le verbe sur le bouton pour l'achat et la recharge.
        /// </summary>
        public static bool PrixDansLeBouton(ActionDeLaFiche a) => a == ActionDeLaFiche.Acheter || a == ActionDeLaFiche.Recharger;

        /// <summary>
        /// La ligne d'information de la fiche, selon son état.
        /// </summary>
        public static string LigneDInformation(Fiche f, string famille, string creature, string langue)
        {
            switch (f.etat)
            {
                case EtatDeLaFiche.PasAssez: return Manque(f.manque, f.monnaie, langue);
                case EtatDeLaFiche.Equipe:
                    return !string.IsNullOrEmpty(creature)
                        ? UI2Strings.Format("ui2_bq_possede_porte_par", langue, "Owned · worn by the {0}", creature)
                        : UI2Strings.Resolve("ui2_bq_possede", langue, "Owned");
                case EtatDeLaFiche.Possede: return UI2Strings.Resolve("ui2_bq_possede", langue, "Owned");
                // The tier is formatted with the invariant culture so its digits do not change
                // with the language.
                case EtatDeLaFiche.GratuitAuPasse: return UI2Strings.Format("ui2_bq_gratuit_au_passe", langue, "Free in the Pass · tier {0}", f.palier.ToString(System.Globalization.CultureInfo.InvariantCulture));
                case EtatDeLaFiche.HorsLigne: return UI2Strings.Resolve("ui2_bq_hors_ligne", langue, "Offline: buying waits for the connection");
                // EnVente, PasAssez-free and Indisponible states show the family text; a null
                // family gives an empty line.
                default: return famille ?? string.Empty;
            }
        }

        /// <summary>
        /// Le montant qui manque à l'achat — deux formulations selon la monnaie.
        /// </summary>
        public static string Manque(int manque, UI2Boutique.Monnaie monnaie, string langue)
        {
            // A negative shortfall is shown as zero.
            string montant = UI2TauxDAffichage.Nombre(Math.Max(0, manque), langue);
            return monnaie != UI2Boutique.Monnaie.CristalViolet
                ? UI2Strings.Format("ui2_bq_manque_pieces", langue, "You need {0} more Coins", montant)
                : UI2Strings.Format("ui2_bq_manque_credits", langue, "You need {0} more credits", montant);
        }

        /// <summary>
        /// Le chiffre de prix d'une carte du rayon ; un négatif se lit zéro.
        /// </summary>
        public static string PrixDeCarte(int prix, string langue)
        {
            return UI2TauxDAffichage.Nombre(Math.Max(0, prix), langue);
        }

        /// <summary>
        /// La prose de la famille d'un article.
        /// </summary>
        public static string Famille(UI2Boutique.Article a, string langue)
        {
            string c = !string.IsNullOrEmpty(a.familleDeRecompense) ? a.familleDeRecompense : a.categorieServie;
            if (string.IsNullOrEmpty(c) && a.support == UI2Boutique.SupportDArticle.Cosmetique3D
                && !string.IsNullOrEmpty(a.reference)
                && UI2Stubs.TryGetCosmetique(a.reference, out UI2Stubs.Cosmetique ca))
                c = ca.categorie;

            return FamilleDeLaCategorie(c, langue);
        }

        /// <summary>
        /// La même prose, à partir de la catégorie seule.
        /// </summary>
        public static string FamilleDeLaCategorie(string categorie, string langue)
        {
            // Matching is case-insensitive; an unknown or null category gives an empty string, so
            // the info line can be blank.
            switch ((categorie ?? string.Empty).ToLowerInvariant())
            {
                case "hats":
                case "hat": return UI2Strings.Resolve("ui2_bq_famille_chapeau", langue, "Hat");
                case "glasses": return UI2Strings.Resolve("ui2_bq_famille_lunettes", langue, "Glasses");
                case "shoes": return UI2Strings.Resolve("ui2_bq_famille_chaussures", langue, "Shoes");
                // Les replis de ces clés sont en majuscules : on les capitalise.
                case "frame": case "frames": return Capitaliser(UI2Strings.Resolve("ui2_boutique_famille_cadre", langue, "FRAME"));
                case "icon": case "icons": return Capitaliser(UI2Strings.Resolve("ui2_boutique_famille_icone", langue, "ICON"));
                case "banner": case "banners": return Capitaliser(UI2Strings.Resolve("ui2_boutique_famille_banniere", langue, "BANNER"));
                case "title": case "titles": return Capitaliser(UI2Strings.Resolve("ui2_boutique_famille_titre", langue, "TITLE"));
                case "emote": case "emotes": return Capitaliser(UI2Strings.Resolve("ui2_boutique_famille_emote", langue, "EMOTE"));
                case "frisbee": case "boomerang": case "boomerangs": return Capitaliser(UI2Strings.Resolve("ui2_boutique_famille_frisbee", langue, "DISC SKIN"));
                case "aura": return Capitaliser(UI2Strings.Resolve("ui2_boutique_famille_aura", langue, "AURA"));
                default: return string.Empty;
            }
        }

        /// <summary>Première lettre en majuscule, le reste en minuscules.</summary>
        public static string Capitaliser(string mot)
            => string.IsNullOrEmpty(mot) ? string.Empty
                : char.ToUpperInvariant(mot[0]) + mot.Substring(1).ToLowerInvariant();

        // ------------------------------------------------------------------
        //  Les échéances
        // ------------------------------------------------------------------

        /// <summary>
        /// Le texte du temps restant avant la prochaine sélection.
        /// </summary>
        public static string TexteDEcheance(int secondes, string langue)
        {
            if (secondes < 0) return string.Empty;
            if (secondes < 60) return UI2Strings.Resolve("ui2_bq_echeance_instant", langue, "New selection in a moment");
            if (secondes < 3600)
            {
                // Minutes round up: 61 seconds reads 2 min, 3599 reads 60 min.
                int m = (secondes + 59) / 60;
                return UI2Strings.Format("ui2_bq_echeance_min", langue, "New selection in {0} min", m.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            // Hours round up: 3601 seconds reads 2 h, 7200 reads 2 h.
            int h = (secondes + 3599) / 3600;
            return UI2Strings.Format("ui2_bq_echeance_h", langue, "New selection in {0} h", h.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Le temps restant avant qu'un article quitte le rayon, arrondi vers le haut.
        /// </summary>
        public static string TexteDeDepart(int secondes, string langue)
        {
            if (secondes < 0) return string.Empty;
            if (secondes < 3600)
            {
                // Below a minute this still says 1 min; unlike TexteDEcheance there is no "in a
                // moment" tier.
                int minutes = Math.Max(1, (secondes + 59) / 60);
                return UI2Strings.Format("ui2_bq_part_dans_min", langue, "leaves in {0} min", minutes.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            int heures = (secondes + 3599) / 3600;
            return UI2Strings.Format("ui2_bq_part_dans_h", langue, "leaves in {0} h", heures.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// La clé du décompte — la même tranche que <see cref="TexteDEcheance"/> :
        /// elle ne change que lorsque le texte change.
        /// </summary>
        public static int CleDEcheance(int secondes)
        {
            // The offsets keep the tiers apart: 90 s gives 100002, 3601 s gives 200002, so a key
            // changes exactly when the text would.
            if (secondes < 0) return -1;
            if (secondes < 60) return 0;
            if (secondes < 3600) return 100000 + (secondes + 59) / 60;
            return 200000 + (secondes + 3599) / 3600;
        }
    }
}
