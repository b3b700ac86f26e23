using System.Collections.Generic;
using SOLVEDEX.Online;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Applique côté UI2 l'annonce du backend qu'un contenu a quitté le jeu : masque les créatures
    /// et cosmétiques retirés, et avise le joueur de ce qu'il perd ou de ce qui le remplace.
    /// </summary>
    public static class UI2ContenuRetire
    {
        public const string Tag = "UI2_CONTENU_RETIRE";

        public const string TermeTitre = "ui2_contenu_retire_titre";
        public const string TermeRemplace = "ui2_contenu_retire_remplace";
        public const string TermeDesequipe = "ui2_contenu_retire_desequipe";
        public const string RaisonArticleRetire = "item_retired";

        private static long generationDuMasque = -1;
        private static readonly Dictionary<string, bool> creaturesMasquees = new Dictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, bool> cosmetiquesMasques = new Dictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase);
        private static int avisMontres;
        private static int avisDecides;
        private static string dernierAvis = string.Empty;

        /// <summary>
        /// Les avis tranchés mais pas encore posés à l'écran. Ils attendent l'un derrière l'autre, et
        /// celui qui est déjà à l'écran va à son terme avant qu'un autre ne prenne sa place.
        /// </summary>
        private static readonly List<AvisEnFile> avisEnAttente = new List<AvisEnFile>();

        /// <summary>
        /// L'avis dont la pose est en cours. Passé <see cref="PoseEnVolPerimeeSecondes"/>, il ne
        /// bloque plus la file, pour qu'un poseur resté suspendu ne la verrouille pas.
        /// </summary>
        private static AvisEnFile avisEnVol;
        private static float avisEnVolDepuis;
        private const float PoseEnVolPerimeeSecondes = 5f;

        /// <summary>Combien d'avis ont été réellement posés à l'écran.</summary>
        public static int AvisMontres { get { return avisMontres; } }

        /// <summary>Combien d'avis ont été tranchés.</summary>
        public static int AvisDecides { get { return avisDecides; } }

        /// <summary>Les avis encore en attente, à ne pas relire comme un compteur d'affichage.</summary>
        public static int AvisEnAttente { get { return avisEnAttente.Count; } }

        /// <summary>Le texte du dernier avis tranché.</summary>
        public static string DernierAvis { get { return dernierAvis; } }

        /// <summary>
        /// Applique un corps GET /api/game/capabilities.
        /// </summary>
        /// <remarks>
        /// Sans <paramref name="avecAvis"/>, la liste est appliquée sans rien annoncer au joueur. La
        /// première liste reçue n'est jamais annoncée.
        /// </remarks>
        public static SolvedexChangementDeRetraits Recevoir(string corpsCapacites, string source, bool avecAvis)
        {
            // A body whose revision is older than the list already held is dropped before anything
            // else reads it, so a late response cannot bring back content that a newer list
            // withdrew.
            if (SolvedexContenuRetire.EstPlusAncienQueLaListeTenue(corpsCapacites))
            {
                Debug.Log($"[BBBUI2] {Tag} source={source ?? "(inconnue)"} " +
                    "lecture=ignoree cause=revision-anterieure consequence=corps-plus-ancien-que-l-etat-tenu");
                return SolvedexChangementDeRetraits.Rien;
            }

            // Les listes de formes du Studio notent les capacités avant que l'état courant soit tranché.
            UI2CreaturesDeStudio.NoterLesCapacites(corpsCapacites, source);
            SolvedexRosterDeStudio.NoterLesCapacites(corpsCapacites, source);

            // L'état du joueur est capturé avant : plus tard, ce serait celui d'après le masque.
            EtatDuJoueur avant = avecAvis ? CapturerLeJoueur() : null;

            UI2CreatureParDefaut.Recevoir(corpsCapacites, source);

            // The change carries the list before and after, the newly withdrawn entries, the
            // lifted entries, and whether this is the first list received.
            SolvedexChangementDeRetraits changement = SolvedexContenuRetire.Recevoir(corpsCapacites, source);
            if (!changement.Change)
            {
                // When the list is unchanged, the mask caches and the shop are left alone and no
                // notice is raised.
                return changement;
            }

            // The cached answers are dropped even when the generation value might match the old
            // one. Resetting to -1 makes the next lookup rebuild both caches.
            Oublier();
            bool aviseLePortrait = false;
            // A first reception only sets the starting state and is never announced. Without this
            // check, every withdrawn item the player holds would be announced at startup.
            if (avecAvis && !changement.PremiereReception && avant != null)
            {
                aviseLePortrait = Aviser(avant, changement);
            }
            Debug.Log($"[BBBUI2] {Tag} source={source ?? "(inconnue)"} " +
                $"revision={changement.Apres.Revision} creatures={changement.Apres.Creatures.Count} " +
                $"cosmetiques={changement.Apres.Cosmetiques.Count} " +
                $"nouveaux={changement.NouveauxRetraits.Count} leves={changement.Leves.Count} " +
                $"avis={(aviseLePortrait ? 1 : 0)} consequence=grilles-repeintes-sans-redemarrage");

            // La boutique reconstruit sa liste.
            UI2Cosmetiques.SignalerLeContenuRetire("revision-" + changement.Apres.Revision);

            // Après un avis, les capacités sont relues sans forcer.
            if (aviseLePortrait)
            {
                UI2BackendClient client = UI2BackendClient.Courant;
                if (client != null)
                {
                    // After a notice the reread is not forced, so it can be skipped if a read has
                    // just happened.
                    client.RelireApresUnRetrait(avecCapacites: false, raison: "avis");
                }
            }
            return changement;
        }

        /// <summary>
        /// Rejoue GET /api/game/capabilities pour rattraper un retrait sans le revoir passer.
        /// La relecture est forcée.
        /// </summary>
        public static void DemanderUneRelecture(string raison)
        {
            UI2BackendClient client = UI2BackendClient.Courant;
            // The result is false when no backend client exists, and the log then reports the
            // reread as ignored.
            bool partie = client != null && client.RelireApresUnRetrait(avecCapacites: true, raison: raison);
            Debug.Log($"[BBBUI2] {Tag} relecture=" + (partie ? "demandee" : "ignoree") + " raison=" + (raison ?? "(aucune)"));
        }

        /// <summary>
        /// Vrai quand la créature affichée a été retirée du jeu. Le résultat est gardé jusqu'au
        /// prochain changement de la liste des retraits.
        /// </summary>
        public static bool CreatureMasquee(string identifiant)
        {
            // An empty identifier or an empty withdrawal list is never masked, and in that case
            // the cache is not touched.
            if (string.IsNullOrEmpty(identifiant) || SolvedexContenuRetire.AucunRetrait)
            {
                return false;
            }
            Rafraichir();
            bool masque;
            // Cached answers are keyed by the identifier exactly as displayed, ignoring case, and
            // they stay valid until the generation changes.
            if (creaturesMasquees.TryGetValue(identifiant, out masque))
            {
                return masque;
            }
            string cle = CleDeCreatureAffichee(identifiant);
            masque = SolvedexContenuRetire.CreatureRetireeDeLaRelease(cle);
            if (!masque)
            {
                // Un retrait annoncé sous un autre libellé masque aussi la créature : la clé est la
                // fiche, pas le libellé. Une migration ne masque rien.
                for (int i = 0; !masque && i < SolvedexContenuRetire.Servie.Creatures.Count; i++)
                {
                    SolvedexArticleRetire retrait = SolvedexContenuRetire.Servie.Creatures[i];
                    // A match is made on the canonical key of both sides. So "a" displayed and "b"
                    // withdrawn still match when both resolve to the same sheet, unless that entry
                    // is a migration.
                    masque = string.Equals(cle, CleDeCreatureAffichee(retrait.Cle), System.StringComparison.Ordinal)
                        && !EstUneMigrationDeCreature(retrait);
                }
            }
            creaturesMasquees[identifiant] = masque;
            return masque;
        }

        /// <summary>
        /// Une migration revient sur l'identifiant retiré : son remplaçant porte le même nom canonique.
        /// </summary>
        private static bool EstUneMigrationDeCreature(SolvedexArticleRetire article)
        {
            // A migration is an entry whose replacement resolves to the same canonical key as the
            // withdrawn one. The creature does not actually leave the game, so it is neither
            // masked nor announced. An entry with an empty replacement is never a migration.
            return article != null
                && article.Remplacant.Length > 0
                && string.Equals(CleDeCreatureAffichee(article.Cle), CleDeCreatureAffichee(article.Remplacant), System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Le nom canonique de la fiche, pour rapprocher une créature affichée du retrait. Sans
        /// identifiant stable, l'identifiant reçu sert de clé.
        /// </summary>
        private static string CleDeCreatureAffichee(string identifiant)
        {
            string canonique = UI2CreatureCatalog.IdentifiantStable(identifiant);
            // When the catalogue has no stable identifier, the raw identifier is used, so unknown
            // creatures can still match a withdrawal by their slug.
            return SolvedexContenuRetire.CleDeCreature(canonique.Length > 0 ? canonique : identifiant);
        }

        public static bool CosmetiqueMasque(string identifiant)
        {
            if (string.IsNullOrEmpty(identifiant) || SolvedexContenuRetire.AucunRetrait)
            {
                return false;
            }
            Rafraichir();
            bool masque;
            if (cosmetiquesMasques.TryGetValue(identifiant, out masque))
            {
                return masque;
            }
            // The first check uses the identifier as given. Only when that misses is the hat it
            // designates tried, so a shop key and a server id for the same hat are hidden
            // together.
            masque = SolvedexContenuRetire.CosmetiqueRetire(identifiant);
            if (!masque)
            {
                // Sinon, par le chapeau que désigne l'identifiant serveur ou la clé d'écran.
                HatType piece = UI2Stubs.ChapeauDeLIdentifiantServeur(identifiant);
                if (piece == HatType.None)
                {
                    piece = PieceDeLaClefDEcran(identifiant);
                }
                // The withdrawal list is checked against the enum name of the hat. HatType.None
                // never masks anything.
                masque = piece != HatType.None && SolvedexContenuRetire.CosmetiqueRetire(piece.ToString());
            }
            cosmetiquesMasques[identifiant] = masque;
            return masque;
        }

        /// <summary>
        /// Retire les créatures masquées de la liste. La liste d'entrée n'est jamais modifiée.
        /// </summary>
        public static IList<string> SansLesCreaturesRetirees(IList<string> creatures)
        {
            if (creatures == null || SolvedexContenuRetire.AucunRetrait)
            {
                return creatures;
            }
            // The copy is only made at the first masked entry. If nothing is masked, the caller
            // gets its own list back, not a copy. For example, with [a, b, c] where only b is
            // masked, the copy starts as [a] at index 1 and then gets c.
            List<string> gardees = null;
            for (int i = 0; i < creatures.Count; i++)
            {
                if (CreatureMasquee(creatures[i]))
                {
                    if (gardees == null)
                    {
                        gardees = new List<string>(creatures.Count);
                        for (int j = 0; j < i; j++)
                        {
                            gardees.Add(creatures[j]);
                        }
                    }
                    continue;
                }
                if (gardees != null)
                {
                    gardees.Add(creatures[i]);
                }
            }
            return gardees ?? (IList<string>)creatures;
        }

        /// <summary>La boutique ne montre pas ce qui a quitté le jeu. Les entrées d'origine ne changent pas.</summary>
        public static bool ArticleMasque(UI2Boutique.Article article)
        {
            if (SolvedexContenuRetire.AucunRetrait)
            {
                return false;
            }
            switch (article.nature)
            {
                case UI2Boutique.NatureDArticle.Cosmetique:
                    // A cosmetic article is hidden when either its reference or its server id is
                    // withdrawn, because the list may name it either way.
                    return CosmetiqueMasque(article.reference) || CosmetiqueMasque(article.identifiantServeur);
                case UI2Boutique.NatureDArticle.Creature:
                    return CreatureMasquee(article.reference);
                default:
                    return false;
            }
        }

        public static IList<UI2Boutique.Article> SansLesArticlesRetires(IList<UI2Boutique.Article> articles)
        {
            if (articles == null || SolvedexContenuRetire.AucunRetrait)
            {
                return articles;
            }
            // This uses the same lazy copy as the creature filter. With no masked article, the
            // same list instance is returned.
            List<UI2Boutique.Article> gardes = null;
            for (int i = 0; i < articles.Count; i++)
            {
                if (ArticleMasque(articles[i]))
                {
                    if (gardes == null)
                    {
                        gardes = new List<UI2Boutique.Article>(articles.Count);
                        for (int j = 0; j < i; j++)
                        {
                            gardes.Add(articles[j]);
                        }
                    }
                    continue;
                }
                if (gardes != null)
                {
                    gardes.Add(articles[i]);
                }
            }
            return gardes ?? (IList<UI2Boutique.Article>)articles;
        }

        /// <summary>
        /// Ce que possède le compte de l'écran, avant l'application. Null sans backend en ligne ni
        /// compte, ce qui n'annonce rien.
        /// </summary>
        private static EtatDuJoueur CapturerLeJoueur()
        {
            UI2BackendSnapshot session = UI2Stubs.BackendSnapshot;
            // With no online backend or no account, there is nothing to compare against, so null
            // is returned and Recevoir announces nothing.
            if (!UI2Stubs.BackendEnLigne || session == null || string.IsNullOrEmpty(session.AccountId))
            {
                return null;
            }

            EtatDuJoueur etat = new EtatDuJoueur();
            etat.compte = session.AccountId;
            string nomCanonique = UI2CreatureCatalog.IdentifiantStable(UI2Cosmetiques.CreatureDuJoueur);
            // The stable name of the creature on screen is preferred. The session's selected
            // creature is only a fallback, and it becomes empty if that is null.
            etat.creature = nomCanonique.Length > 0 ? nomCanonique : session.SelectedCreature ?? string.Empty;

            // Until cosmetics are loaded, both sets stay empty, so no hat notice can be raised for
            // this change.
            if (session.CosmeticsLoaded && session.Cosmetics != null)
            {
                for (int i = 0; i < session.Cosmetics.Count; i++)
                {
                    UI2BackendCosmetic cosmetique = session.Cosmetics[i];
                    if (cosmetique == null || string.IsNullOrEmpty(cosmetique.Id))
                    {
                        continue;
                    }
                    if (cosmetique.Owned)
                    {
                        etat.possedes.Add(cosmetique.Id);
                    }
                    // A hat counts as equipped only if it is also owned.
                    if (cosmetique.Owned && cosmetique.Equipped)
                    {
                        etat.equipes.Add(cosmetique.Id);
                    }
                }
            }
            return etat;
        }

        /// <summary>
        /// Adopte le remplaçant que le serveur désigne pour la créature du joueur, et avise des
        /// créatures et chapeaux équipés qui viennent d'être retirés.
        /// </summary>
        private static bool Aviser(EtatDuJoueur avant, SolvedexChangementDeRetraits changement)
        {
            bool aviseLePortrait = false;

            // La créature du joueur.
            for (int i = 0; i < changement.Apres.Creatures.Count; i++)
            {
                SolvedexArticleRetire retirement = changement.Apres.Creatures[i];
                SolvedexArticleRetire etaitRetire = changement.Avant.Creature(retirement.Cle);
                // Un retrait déjà tenu n'est pas annoncé de nouveau, sauf s'il était une migration.
                if (etaitRetire != null && !EstUneMigrationDeCreature(etaitRetire))
                {
                    continue;
                }
                // Une migration ne fait pas perdre la créature au joueur.
                if (EstUneMigrationDeCreature(retirement))
                {
                    continue;
                }
                // Only the withdrawal of the creature the player had is announced. Keys are
                // compared canonically, as in CreatureMasquee.
                if (avant.creature.Length == 0
                    || !string.Equals(CleDeCreatureAffichee(avant.creature), CleDeCreatureAffichee(retirement.Cle), System.StringComparison.Ordinal))
                {
                    continue;
                }

                // The replacement is adopted before its name is read below, so the notice shows
                // the creature the player now actually has. With an empty replacement, that is
                // whatever the server's choice leaves.
                UI2Cosmetiques.AdopterLeChoixDuServeur(avant.compte, retirement.Remplacant);

                // An empty name is shown as a dash rather than left blank.
                string nomDuRemplacant = UI2ModesDeJeu.TexteBrut(UI2Resultat.NomDansMesVues(UI2Cosmetiques.CreatureDuJoueur));
                Montrer(retirement,
                    NomDeCreature(retirement.Cle),
                    Format(TermeRemplace, "You now have {0}.", string.IsNullOrEmpty(nomDuRemplacant) ? "—" : nomDuRemplacant));
                aviseLePortrait = true;
            }

            // Le chapeau, sur les seuls objets changés dans cette annonce.
            for (int i = 0; i < changement.NouveauxRetraits.Count; i++)
            {
                SolvedexArticleRetire retirement = changement.NouveauxRetraits[i];
                if (!string.Equals(retirement.Genre, "cosmetic", System.StringComparison.Ordinal)
                    || !avant.equipes.Contains(retirement.Cle))
                {
                    continue;
                }
                // The notice only says "you now have" the replacement when the player already
                // owned it before the change. Otherwise it says the hat is no longer equipped.
                bool enPlus = retirement.Remplacant.Length > 0 && avant.possedes.Contains(retirement.Remplacant);
                Montrer(retirement,
                    NomDeCosmetique(retirement.Cle),
                    enPlus
                        ? Format(TermeRemplace, "You now have {0}.", NomDeCosmetique(retirement.Remplacant))
                        : UI2Strings.Resolve(TermeDesequipe, UI2Strings.CurrentLanguageCode(), "It is no longer equipped."));
                aviseLePortrait = true;
            }
            return aviseLePortrait;
        }

        private sealed class AvisEnFile
        {
            public string titre;
            public string texte;
            public string article;
        }

        private sealed class EtatDuJoueur
        {
            public string compte = string.Empty;
            public string creature = string.Empty;
            public readonly HashSet<string> equipes = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> possedes = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Met l'avis en file et tente de poser celui qui est en tête.
        /// </summary>
        private static void Montrer(SolvedexArticleRetire article, string nomRetire, string texte)
        {
            // The decided counter and the last text are updated as soon as a notice is decided,
            // even if it has not been shown yet. AvisMontres only counts notices actually
            // displayed.
            avisDecides++;
            string titre = Format(TermeTitre, "{0} has been removed from the game", nomRetire);
            dernierAvis = titre + " — " + texte;

            var avis = new AvisEnFile();
            avis.titre = titre;
            avis.texte = texte;
            avis.article = article.ToString();
            avisEnAttente.Add(avis);

            Debug.Log($"[BBBUI2] {Tag} avis={avis.article} titre=\"{titre}\" texte=\"{texte}\" etat=decide");
            RejouerLesAvisEnAttente("avis");
        }

        /// <summary>
        /// Pose l'avis qui est en tête de file, s'il y en a un et qu'aucune pose n'est en cours.
        /// Sans hôte de toasts, rien n'est posé : l'avis reste en tête et repart au prochain appel.
        /// </summary>
        public static void RejouerLesAvisEnAttente(string cause)
        {
            if (avisEnAttente.Count == 0)
            {
                return;
            }

            // Une pose en cours depuis moins de PoseEnVolPerimeeSecondes garde la main.
            if (avisEnVol != null && Time.realtimeSinceStartup - avisEnVolDepuis < PoseEnVolPerimeeSecondes)
            {
                return;
            }

            // Only the head is ever tried, which keeps notices in the order they were decided.
            AvisEnFile avis = avisEnAttente[0];
            if (UI2Toasts.Hote == null)
            {
                Debug.Log($"[BBBUI2] {Tag} avis={avis.article} toast=0 cause={cause ?? "(inconnue)"} en-attente={avisEnAttente.Count} consequence=attend-un-hote");
                return;
            }

            avisEnVol = avis;
            avisEnVolDepuis = Time.realtimeSinceStartup;

            // Une pose refusée libère aussitôt le verrou ; l'avis reste en tête de file.
            if (!UI2Toasts.PoserQuandLaPileSePose(UI2Toast.Type.Info, avis.titre, avis.texte, pose => AvisPose(avis, pose)))
            {
                // A refused display releases the lock at once. The notice stays at the head and is
                // retried on the next call.
                avisEnVol = null;
            }
        }

        /// <summary>
        /// L'issue d'une pose : posé, l'avis quitte la file et le suivant est tenté.
        /// </summary>
        private static void AvisPose(AvisEnFile avis, bool pose)
        {
            // The lock is only released if it still belongs to this notice. A late callback from a
            // display that went stale must not release the lock of a newer display.
            if (ReferenceEquals(avisEnVol, avis))
            {
                avisEnVol = null;
            }
            // When the display fails, the notice stays at the head of the queue and waits for the
            // next replay.
            if (!pose)
            {
                Debug.Log($"[BBBUI2] {Tag} avis={avis.article} toast=0 en-attente={avisEnAttente.Count} consequence=attend-un-ecran");
                return;
            }
            // Remove is false when the notice already left the queue, for example after
            // ResetForTests or a duplicate callback. Returning here keeps the shown counter from
            // counting it twice.
            if (!avisEnAttente.Remove(avis))
            {
                // Déjà retiré de la file.
                return;
            }
            avisMontres++;
            Debug.Log($"[BBBUI2] {Tag} avis={avis.article} toast=1 montres={avisMontres} en-attente={avisEnAttente.Count}");
            // Each successful display triggers the next one, so the queue drains one notice at a
            // time.
            RejouerLesAvisEnAttente("suivant");
        }

        private static string Format(string terme, string repli, string valeur)
        {
            return UI2Strings.Format(terme, UI2Strings.CurrentLanguageCode(), repli, valeur);
        }

        // Nom affichable : celui du catalogue, sinon celui d'une forme du Studio, sinon le slug.
        private static string NomDeCreature(string slug)
        {
            string nom = UI2CreatureCatalog.NomAffichable(slug);
            // Studio forms are looked up by the trimmed, lowercased slug. The catalogue lookup
            // above uses the slug as given.
            string forme = (slug ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(nom) && UI2CreaturesDeStudio.EstDeLaFormeStudio(forme))
            {
                nom = UI2CreaturesDeStudio.NomAAfficher(forme);
            }
            return UI2ModesDeJeu.TexteBrut(string.IsNullOrEmpty(nom) ? slug ?? string.Empty : nom);
        }

        // Nom du chapeau désigné par la clé, sinon la clé elle-même.
        private static string NomDeCosmetique(string cle)
        {
            HatType chapeau = UI2Stubs.ChapeauDeLIdentifiantServeur(cle);
            return UI2ModesDeJeu.TexteBrut(chapeau != HatType.None ? UI2Stubs.NomDuChapeau(chapeau) : cle ?? string.Empty);
        }

        /// <summary>
        /// La pièce d'origine portée par la clé d'un article d'écran.
        /// </summary>
        private static HatType PieceDeLaClefDEcran(string cle)
        {
            IList<UI2Stubs.CorrespondanceDeContenu> correspondances = UI2Stubs.CorrespondancesDeContenu;
            for (int i = 0; i < correspondances.Count; i++)
            {
                if (string.Equals(correspondances[i].cle, cle, System.StringComparison.OrdinalIgnoreCase))
                {
                    return correspondances[i].chapeau;
                }
            }
            return HatType.None;
        }

        private static void Rafraichir()
        {
            // The caches are tied to the withdrawal generation. Any new generation clears them
            // before the next answer is computed.
            if (generationDuMasque == SolvedexContenuRetire.Generation)
            {
                return;
            }
            generationDuMasque = SolvedexContenuRetire.Generation;
            creaturesMasquees.Clear();
            cosmetiquesMasques.Clear();
        }

        private static void Oublier()
        {
            generationDuMasque = -1;
            creaturesMasquees.Clear();
            cosmetiquesMasques.Clear();
        }

        /// <summary>Réinitialise l'état du module pour les tests.</summary>
        public static void ResetForTests()
        {
            Oublier();
            avisMontres = 0;
            avisDecides = 0;
            avisEnAttente.Clear();
            avisEnVol = null;
            avisEnVolDepuis = 0f;
            dernierAvis = string.Empty;
        }
    }
}
