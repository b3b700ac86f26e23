using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // La galerie : parcourir les contenus déjà publiés — persos et cosmétiques —, les filtrer, les masquer,
    // les signaler et les acquérir. Le client AFFICHE ce que le service sert.
    public static class UI2Galerie
    {
        public const string Tag = "UI2_GALERIE";

        public static readonly string[] MotsDeSorte = { "body", "cosmetic" };
        public static readonly string[] MotsDeTri = { "recent", "popular" };

        // Les filtres proposés à l'affichage.
        public static readonly string[] Filtres = { FiltreTout, FiltreCreatures, FiltreChapeaux, FiltreLunettes, FiltreChaussures };

        public const string FiltreTout = "all";
        public const string FiltreCreatures = "creatures";
        public const string FiltreChapeaux = "hats";
        public const string FiltreLunettes = "glasses";
        public const string FiltreChaussures = "shoes";

        // Mot de sorte « tout », distinct des deux sortes de contenu.
        public const string MotDeSorteTout = "all";

        // Les clés de texte de la fiche : mention IA et auteur.
        public const string TermeDeLaMentionIA = "ui2_u5_mention_ia";
        public const string TermeDeLAuteur = "ui2_u5_par";

        // Route du signalement d'un contenu généré.
        public const string RouteDuSignalement = "/reports/v1/generated_content";
        // Racine de la route de la galerie.
        public const string Racine = "/gallery";

        // Pagination : le client porte le catalogue page par page au lieu de tout charger d'un coup.
        static int pageCourante;

        // La route de la page courante. Le tri, le filtre et la recherche y deviennent des critères de la route,
        // car une PAGE sert un sous-ensemble trié puis filtré, jamais l'inverse.
        public static string RouteDeLaPage(Demande demande)
        {
            // The sort word is taken by enum position, so Tri must stay in the same order as
            // MotsDeTri.
            string route = "?sort=" + MotsDeTri[(int)demande.tri] + "&page=" + PageServie(demande.page);
            // The "all" filter still sends kind=all; only an unknown filter leaves kind out of the
            // route.
            string sorte = KindDuFiltre(demande.filtre);
            if (sorte.Length > 0) route += "&kind=" + sorte;
            string emplacement = SlotDuFiltre(demande.filtre);
            if (emplacement.Length > 0) route += "&slot=" + emplacement;
            string recherche = (demande.recherche ?? string.Empty).Trim();
            // The author is trimmed and escaped, so a blank search adds nothing and spaces or "&"
            // cannot break the query.
            if (recherche.Length > 0) route += "&author=" + Uri.EscapeDataString(recherche);
            return Racine + route;
        }

        // Le numéro de page de la route est indexé à un ; le modèle, lui, compte depuis zéro.
        public static int PageServie(int pageCourante) => Mathf.Max(0, pageCourante) + 1;

        // Le modèle d'un numéro servi par la route (l'inverse de `PageServie`, en un seul endroit).
        public static int PageDuModele(int pageServie) => Mathf.Max(0, pageServie - 1);

        // La route de la publication ou du retrait d'un contenu, selon sa forme d'identifiant.
        public static string RouteDePublication(string contenuId)
        {
            // An identifier of neither known shape yields an empty route rather than a malformed
            // path.
            string id = contenuId ?? string.Empty;
            switch (UI2ContenuDescripteur.SorteDeLIdentifiant(id))
            {
                case UI2ContenuDescripteur.Sorte.Personnage: return "/me/characters/" + id + "/publish";
                case UI2ContenuDescripteur.Sorte.Cosmetique: return "/me/cosmetics/" + id + "/publish";
            }
            return string.Empty;
        }

        // POST publie, DELETE retire.
        public static string MethodeDePublication(bool publique) => publique ? "POST" : "DELETE";

        // Le mode du service (`kind`) d'un filtre, ou "" s'il n'impose aucun mode. C'est le SEUL
        // endroit où un filtre devient un mode : l'affichage n'a jamais à connaître cette correspondance.
        public static string KindDuFiltre(string filtre)
        {
            switch (filtre)
            {
                case FiltreTout: return MotDeSorteTout;
                // MotsDeSorte holds "body" at index 0 and "cosmetic" at index 1; reordering it
                // changes the kinds sent.
                case FiltreCreatures: return MotsDeSorte[0];
                case FiltreChapeaux:
                case FiltreLunettes:
                case FiltreChaussures:
                    return MotsDeSorte[1];
            }
            return string.Empty;
        }

        // L'emplacement du service (`slot`) d'un filtre de pièce, ou "".
        public static string SlotDuFiltre(string filtre)
        {
            switch (filtre)
            {
                // Relies on the index order of UI2CreationContrat.MotsDEmplacement matching hats,
                // glasses, shoes.
                case FiltreChapeaux: return UI2CreationContrat.MotsDEmplacement[0];
                case FiltreLunettes: return UI2CreationContrat.MotsDEmplacement[1];
                case FiltreChaussures: return UI2CreationContrat.MotsDEmplacement[2];
            }
            return string.Empty;
        }

        /// <summary>
        /// Any filter without a case, including "all" and unknown values, matches every entry.
        /// </summary>
        public static bool Correspond(Fiche fiche, string filtre)
        {
            switch (filtre)
            {
                case FiltreCreatures: return fiche.sorte == Sorte.Corps;
                case FiltreChapeaux: return fiche.emplacement == UI2CreationContrat.Emplacement.Chapeaux;
                case FiltreLunettes: return fiche.emplacement == UI2CreationContrat.Emplacement.Lunettes;
                case FiltreChaussures: return fiche.emplacement == UI2CreationContrat.Emplacement.Chaussures;
            }
            return true;
        }

        // Le service par défaut est le backend. Le test branche un service local ici.
        static IGalerie service;

        public static IGalerie Service
        {
            // Created on first read, so setting null restores the backend default on the next
            // access.
            get => service ?? (service = new GalerieDuBackend());
            set
            {
                service = value;
                Debug.Log("[BBBUI2] " + UI2Galerie.Tag + " service=" + (value == null ? "(defaut)" : value.GetType().Name));
            }
        }

        static readonly List<Fiche> fiches = new List<Fiche>();
        static EtatDeLaGalerie etat = EtatDeLaGalerie.Chargement;
        static string raison = string.Empty;

        public static event Action Change;

        // L'état GLOBAL de la galerie.
        public static EtatDeLaGalerie Etat => etat;
        public static string Raison => raison;

        // Le critère courant : la page revient à zéro à chaque changement.
        static Demande demandeCourante = new Demande { filtre = FiltreTout };
        public static Tri TriCourant => demandeCourante.tri;
        public static string FiltreCourant => demandeCourante.filtre ?? FiltreTout;
        public static string RechercheCourante => demandeCourante.recherche ?? string.Empty;
        public static int PageCourante => pageCourante;
        // Le nombre de pages servi, au moins une.
        public static int Pages => Mathf.Max(1, pagesTotales);
        static int pagesTotales = 1;

        // Une seule lecture à la fois : un rechargement de l'écran ne bombarde plus le service, et
        // une réponse de trop ne remplit plus la liste deux fois.
        public static bool LectureEnVol { get; private set; }
        static int generationDeLecture;
        static bool relectureEnAttente;

        // Le catalogue affiché, masquages et retraits appliqués.
        public static IList<Fiche> Fiches
        {
            get
            {
                // A fresh list on each read; callers cannot alter the stored catalogue through it,
                // and hidden or withdrawn entries are left out.
                var visibles = new List<Fiche>(fiches.Count);
                for (int i = 0; i < fiches.Count; i++)
                    if (!EstMasquee(fiches[i].Identifiant) && !fiches[i].retiree) visibles.Add(fiches[i]);
                return visibles;
            }
        }

        public static Fiche FicheDe(string identifiant)
        {
            for (int i = 0; i < fiches.Count; i++)
                if (string.Equals(fiches[i].Identifiant, identifiant, StringComparison.Ordinal)) return fiches[i];
            return default;
        }

        // Le tri et les filtres relisent la première page.
        public static void Trier(Tri tri)
        {
            // Asking for "Popular" while the service does not serve it is ignored, leaving sort
            // and page unchanged.
            if (tri == Tri.Populaires && !PopulairesOuvert) return; // jamais servi : pas d'écran, pas de geste
            demandeCourante.tri = tri;
            Relire(0);
        }

        public static void Filtrer(string filtre)
        {
            demandeCourante.filtre = string.IsNullOrEmpty(filtre) ? FiltreTout : filtre;
            Relire(0);
        }

        // La recherche par auteur — un critère de la route, jamais un filtrage de la page.
        public static void Chercher(string pseudo)
        {
            demandeCourante.recherche = pseudo ?? string.Empty;
            Relire(0);
        }

        // Le retrait explicite des filtres et de la recherche.
        public static void EffacerLesFiltres()
        {
            demandeCourante.filtre = FiltreTout;
            demandeCourante.recherche = string.Empty;
            Relire(0);
        }

        // La page voisine, bornée aux pages servies.
        public static void Feuilleter(int pas)
        {
            // Clamped to the served range, so paging past either end does nothing and no read
            // starts.
            int pageVoisine = Mathf.Clamp(pageCourante + pas, 0, Pages - 1);
            if (pageVoisine != pageCourante) Relire(pageVoisine);
        }

        public static void AllerALaPage(int page)
        {
            int cible = Mathf.Clamp(page, 0, Pages - 1);
            if (cible != pageCourante) Relire(cible);
        }

        // Rechargée à l'arrivée et au rechargement de l'écran.
        public static void Relire() => Relire(pageCourante);

        static void Relire(int page)
        {
            // The requested page is stored before the availability check, so an unavailable
            // service still records the request.
            demandeCourante.page = Mathf.Max(0, page);
            if (Service == null || !Service.Disponible)
            {
                // An unavailable service clears the list, so stale entries are never shown under a
                // closed state.
                fiches.Clear();
                etat = EtatDeLaGalerie.Indisponible;
                raison = Service != null ? Service.Indisponibilite : "service-absent";
                Publier("indisponible raison=" + raison);
                return;
            }
            // A second read while one is pending is not started at once; it is noted, and the
            // criteria in demandeCourante are fetched when the pending answer arrives.
            if (LectureEnVol) { relectureEnAttente = true; Publier("lecture deja en vol"); return; }

            // The generation number ties the callback to this read; a reset in between makes the
            // answer stale.
            int generation = ++generationDeLecture;
            LectureEnVol = true;
            // The loading state only replaces an empty grid; with entries showing, the old page
            // stays visible until the answer arrives.
            if (fiches.Count == 0) etat = EtatDeLaGalerie.Chargement;
            Publier("lecture tri=" + MotsDeTri[(int)demandeCourante.tri] + " filtre=" + FiltreCourant
                + " page=" + demandeCourante.page);
            // Demande is a struct, so this copy freezes the criteria sent even if the user changes
            // them before the answer.
            var demande = demandeCourante;
            Service.Lister(demande, reponse =>
            {
                // Cleared before the generation check, so a discarded answer still releases the
                // lock.
                LectureEnVol = false;
                // une remise à zéro est passée entre-temps : la réponse est jetée
                if (generation != generationDeLecture) { Debug.Log("[BBBUI2] " + Tag + " page jetee cause=generation-perimee"); return; }
                if (relectureEnAttente) { relectureEnAttente = false; Relire(demandeCourante.page); return; }
                AppliquerLaPage(demande, reponse);
            });
        }

        // La page servie remplace la page affichée ; les fiches sans identifiant restent exclues (elles
        // n'auraient ni route d'acquisition ni route de signalement).
        static void AppliquerLaPage(Demande demande, Page reponse)
        {
            if (!reponse.succes)
            {
                // A transport failure keeps the current entries and gives a recoverable error;
                // only a refusal clears the list and closes the gallery.
                if (reponse.transport) { etat = EtatDeLaGalerie.ErreurRecuperable; raison = string.Empty; Publier("lecture sans reponse — recuperable"); return; }
                fiches.Clear();
                etat = EtatDeLaGalerie.Indisponible;
                raison = reponse.refus ?? string.Empty;
                Publier("lecture refusee raison=" + raison);
                return;
            }
            // Entries without an identifier are dropped, since they would have no acquisition or
            // report route.
            fiches.Clear();
            if (reponse.fiches != null)
                for (int i = 0; i < reponse.fiches.Count; i++)
                    if (reponse.fiches[i].Servie) fiches.Add(reponse.fiches[i]);
            // The page and total come from the answer, not the request, so a server that clamped
            // the page is followed.
            pageCourante = Mathf.Max(0, reponse.page);
            pagesTotales = Mathf.Max(1, reponse.pages);
            raison = string.Empty;
            // Counted after hiding, so a page whose entries are all hidden reads as empty or as no
            // results; a filter or author search chooses "no results" over "empty".
            etat = Fiches.Count > 0 ? EtatDeLaGalerie.Pret
                : Filtree(demande) ? EtatDeLaGalerie.AucunResultat : EtatDeLaGalerie.Vide;
            Publier("page lue fiches=" + fiches.Count + " page=" + (pageCourante + 1) + "/" + Pages);
        }

        static bool Filtree(Demande demande) =>
            !string.Equals(demande.filtre ?? FiltreTout, FiltreTout, StringComparison.Ordinal)
                || (demande.recherche ?? string.Empty).Trim().Length > 0;

        // La bascule « Populaires » n'apparaît que si le service sert déjà ce tri.
        public static bool PopulairesOuvert => Service != null && Service.TriPopulairesServi;

        // Le masquage local : effet local, aucun envoi.
        static readonly HashSet<string> masquees = new HashSet<string>(StringComparer.Ordinal);

        public static void Masquer(string identifiant)
        {
            var id = identifiant ?? string.Empty;
            // Empty identifiers and repeats publish nothing, so views refresh only on a real
            // change.
            if (id.Length == 0 || !masquees.Add(id)) return;
            Publier("masquee");
        }

        public static void Demasquer(string identifiant)
        {
            if (masquees.Remove(identifiant ?? string.Empty)) Publier("demasquee");
        }

        public static bool EstMasquee(string identifiant) => masquees.Contains(identifiant ?? string.Empty);
        public static int Masquees => masquees.Count;

        // Les contenus dont le signalement a été transmis pendant la session.
        static readonly HashSet<string> signalees = new HashSet<string>(StringComparer.Ordinal);

        public static bool DejaSignalee(string identifiant) => signalees.Contains(identifiant ?? string.Empty);

        public static bool Signaler(Rapport rapport, Action<UI2Creation.Reponse> fini)
        {
            var id = rapport.identifiant ?? string.Empty;
            // An incomplete report is answered at once, marked not retryable, and the method
            // returns false without contacting the service.
            if (id.Length == 0 || string.IsNullOrEmpty(rapport.motif))
            {
                Rendre(fini, UI2Creation.Reponse.Echouee("rapport-incomplet", false));
                return false;
            }
            if (Service == null || !Service.Disponible)
            {
                Rendre(fini, UI2Creation.Reponse.Echouee(
                    Service != null ? Service.Indisponibilite : "service-absent", true));
                return false;
            }
            // A new key per call; two submissions of the same report are sent as separate
            // requests.
            string clef = Guid.NewGuid().ToString("D");
            Publier("signalement en vol motif=" + rapport.motif);
            Service.Signaler(clef, rapport, reponse =>
            {
                // Only a success marks the content reported; refusals and transport failures leave
                // it reportable again.
                if (reponse.succes) { signalees.Add(id); Publier("signalement transmis"); }
                else Publier("signalement refuse raison=" + (reponse.transport ? "(transport)" : (reponse.refus ?? string.Empty)));
                if (fini != null) fini(reponse);
            });
            return true;
        }

        static void Rendre(Action<UI2Creation.Reponse> fini, UI2Creation.Reponse reponse) { if (fini != null) fini(reponse); }

        // Acquiert le contenu de la fiche selon sa sorte.
        public static bool AcquerirLeSujet(Fiche fiche)
        {
            // An invalid descriptor is refused before the switch, so no package call sees it.
            if (!fiche.descripteur.Valide) return false;
            switch (fiche.descripteur.sorte)
            {
                case UI2ContenuDescripteur.Sorte.Personnage:
                    return UI2PaquetsDePersonnage.Acquerir(fiche.descripteur.VersPersonnage());
                case UI2ContenuDescripteur.Sorte.Cosmetique:
                    // The whole descriptor is passed because the cosmetic package needs the slot
                    // as well as the kind.
                    return UI2PaquetsDeCosmetique.Acquerir(fiche.descripteur); // descripteur PORTEUR : sorte + emplacement
            }
            return false;
        }

        // Le même état « + / Adopté » que la création (UI2Resultat) : une seule source.
        public static UI2Resultat.EtatDuContenu EtatDuSujet(Fiche fiche) => UI2Resultat.EtatDuContenuDe(fiche.Identifiant);

        // La clé du type affiché : créature pour un corps, sinon celle de l'emplacement.
        public static string TermeDuType(Fiche fiche)
        {
            if (fiche.sorte == Sorte.Corps) return "ui2_u5_type_creature";
            switch (fiche.emplacement)
            {
                case UI2CreationContrat.Emplacement.Chapeaux: return "ui2_u5_type_chapeau";
                case UI2CreationContrat.Emplacement.Lunettes: return "ui2_u5_type_lunettes";
                case UI2CreationContrat.Emplacement.Chaussures: return "ui2_u5_type_chaussures";
            }
            return "ui2_u5_type_piece";
        }

        // Le glyphe du type : le cosmétique garde le glyphe de son emplacement.
        public static string GlypheDuType(Fiche fiche) =>
            fiche.sorte == Sorte.Corps ? "Ghost" : UI2Resultat.GlypheDeLEmplacement(UI2CreationContrat.CategorieDeLEmplacement(fiche.emplacement));

        // UN SEUL SIGNAL : les vues s'y rafraîchissent.
        static void Publier(string detail)
        {
            Debug.Log("[BBBUI2] " + Tag + " " + detail + " etat=" + etat);
            // Copied to a local first so a handler removing itself during the call cannot null the
            // field mid-check.
            var change = Change;
            if (change != null) change();
        }

        // Remise à zéro complète de la galerie pour les tests.
        public static void ResetForTests()
        {
            fiches.Clear();
            masquees.Clear();
            signalees.Clear();
            etat = EtatDeLaGalerie.Chargement;
            raison = string.Empty;
            demandeCourante = new Demande { filtre = FiltreTout };
            pageCourante = 0;
            pagesTotales = 1;
            // Bumping the generation makes any read still pending be discarded when its answer
            // arrives.
            generationDeLecture++;
            LectureEnVol = false;
            relectureEnAttente = false;
            service = null;
            // Handlers are dropped too, so one test's views get no signals from the next.
            Change = null;
        }

        // Une fiche du catalogue. Le DESCRIPTEUR porte l'identifiant servi : sans lui, la fiche est rejetée.
        public struct Fiche
        {
            public UI2ContenuDescripteur descripteur;

            // La sorte côté galerie (corps / pièce).
            public Sorte sorte;
            public UI2CreationContrat.Emplacement emplacement;
            public UI2Creation.Palier palier;
            public string auteur;
            public int version;
            // Le reçu d'exposition servi avec le contenu.
            public string recuDExposition;
            // RETIRÉE : l'entrée reste dans la liste mais n'est plus affichée.
            public bool retiree;
            public string Identifiant => descripteur.id ?? string.Empty;
            public bool Servie => Identifiant.Length > 0;
        }

        // Le signalement d'un contenu : identifiant, version, reçu d'exposition, motif et précision libre.
        public struct Rapport
        {
            public string identifiant;
            public int version;
            public string recuDExposition;
            public string motif;
            public string precision;
        }

        public enum Tri { Recentes, Populaires }

        public enum Sorte { Corps, Piece }

        // Le critère d'une lecture : tri, filtre, recherche et page.
        public struct Demande
        {
            public Tri tri;
            public string filtre;
            public string recherche;
            public int page;
        }

        // Une PAGE servie : ses fiches, sa position, le total, et la raison de refus si la lecture se ferme.
        public struct Page
        {
            public bool succes;
            // L'échec de TRANSPORT (la route n'a pas répondu) : l'état récupérable, jamais l'état fermé.
            public bool transport;
            public string refus;
            public IList<Fiche> fiches;
            public int page;
            public int pages;
        }

        // L'état de la grille.
        public enum EtatDeLaGalerie { Chargement, Pret, Vide, AucunResultat, ErreurRecuperable, Indisponible }

        public interface IGalerie
        {
            bool Disponible { get; }
            string Indisponibilite { get; }
            // Le critère sert la PAGE demandée.
            void Lister(Demande demande, Action<Page> fini);
            void Signaler(string clef, Rapport rapport, Action<UI2Creation.Reponse> fini);
            bool TriPopulairesServi { get; }
        }

        public sealed class GalerieDuBackend : IGalerie
        {
            public bool Disponible
            {
                get
                {
                    var client = UI2BackendClient.Courant;
                    return client != null && client.SessionVivante && UI2Capabilities.IsAvailable("gallery");
                }
            }

            public string Indisponibilite
            {
                get
                {
                    if (!UI2Capabilities.IsAvailable("gallery")) return UI2Capabilities.ResolveReasonCode("gallery");
                    var client = UI2BackendClient.Courant;
                    if (client == null || !client.SessionVivante) return "gallery-session-absente";
                    return string.Empty;
                }
            }

            public bool TriPopulairesServi => Disponible;

            public void Lister(Demande demande, Action<Page> fini)
            {
                var client = UI2BackendClient.Courant;
                if (client == null)
                {
                    // A missing client counts as a transport failure, so the gallery shows the
                    // recoverable state, not the closed one.
                    Rendre(fini, new Page { succes = false, transport = true, refus = "client-absent", fiches = new List<Fiche>(), page = 0, pages = 1 });
                    return;
                }
                client.LireLaGalerie(demande, page => Rendre(fini, page));
            }

            public void Signaler(string clef, Rapport rapport, Action<UI2Creation.Reponse> fini)
            {
                var client = UI2BackendClient.Courant;
                if (client == null)
                {
                    if (fini != null) fini(UI2Creation.Reponse.Echouee("client-absent", true));
                    return;
                }
                client.SignalerUnContenu(clef, rapport, fini);
            }

            static void Rendre(Action<Page> fini, Page page) { if (fini != null) fini(page); }
        }

        // Le service local des tests : il sert ce qu'il contient, trié, filtré et paginé déterministement.
        public sealed class GalerieLocale : IGalerie
        {
            readonly List<Fiche> fiches = new List<Fiche>();
            readonly Dictionary<string, int> rangs = new Dictionary<string, int>(StringComparer.Ordinal);
            public bool ProchaineLecturePerdue;            // simule la coupure réseau
            public int ParPage = 12;
            public bool PopulairesServi = true;
            public Rapport DernierRapport;
            public string Fermeture = string.Empty;
            public bool Disponible => Fermeture.Length == 0;
            public string Indisponibilite => Fermeture;
            public bool TriPopulairesServi => PopulairesServi;

            public void Poser(Fiche fiche, int rangDePopularite)
            {
                if (!fiche.Servie) throw new Exception("GALERIE fixture : fiche sans identifiant de contenu");
                // Inserted at the front, so the local list is newest first, which is the "recent"
                // order.
                fiches.Insert(0, fiche); // la plus récente d'abord
                rangs[fiche.Identifiant] = rangDePopularite;
            }

            public void Retirer(string identifiant) { for (int i = 0; i < fiches.Count; i++) if (string.Equals(fiches[i].Identifiant, identifiant, StringComparison.Ordinal)) { var f = fiches[i]; f.retiree = true; fiches[i] = f; } }
            public void Vider() { fiches.Clear(); rangs.Clear(); }

            public void Signaler(string clef, Rapport rapport, Action<UI2Creation.Reponse> fini)
            {
                DernierRapport = rapport;
                if (fini == null) return;
                if (Fermeture.Length > 0) { fini(UI2Creation.Reponse.Echouee(Fermeture, true)); return; }
                // Without an exposure receipt the local service refuses the report as not
                // retryable.
                if (string.IsNullOrEmpty(rapport.recuDExposition)) { fini(UI2Creation.Reponse.Echouee("exposition-non-prouvee", false)); return; }
                fini(UI2Creation.Reponse.Aboutie(default(UI2CreationContrat.Instantane)));
            }

            public void Lister(Demande demande, Action<Page> fini)
            {
                if (fini == null) return;
                if (Fermeture.Length > 0)
                {
                    fini(new Page { succes = false, transport = false, refus = Fermeture, fiches = new List<Fiche>(), page = 0, pages = 1 });
                    return;
                }
                if (ProchaineLecturePerdue)
                {
                    ProchaineLecturePerdue = false;
                    // The lost read is consumed once; the next read succeeds.
                    fini(new Page { succes = false, transport = true, refus = "(transport)" });
                    return;
                }
                // Le filtre et la recherche, puis le tri, puis la page demandée.
                var triees = new List<Fiche>();
                string recherche = (demande.recherche ?? string.Empty).Trim();
                for (int i = 0; i < fiches.Count; i++)
                    if (Correspond(fiches[i], demande.filtre ?? FiltreTout))
                    {
                        // Author search is a case-insensitive substring match on the author name.
                        if (recherche.Length > 0 && (fiches[i].auteur ?? string.Empty).IndexOf(recherche, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        triees.Add(fiches[i]);
                    }
                // Unranked entries sort last with int.MaxValue; without popular sort the
                // newest-first order is kept.
                if (demande.tri == Tri.Populaires && PopulairesServi) triees.Sort((a, b) => Rang(a).CompareTo(Rang(b)));
                int tailleDePage = Mathf.Max(1, ParPage);
                // Rounds up, for example 25 entries at 12 per page give 3 pages; no entries still
                // give one page.
                int pagesTotales = Mathf.Max(1, Mathf.CeilToInt(triees.Count / (float)tailleDePage));
                // Out-of-range pages are clamped, so asking for page 9 of 3 returns the last page
                // and reports it.
                int servie = Mathf.Clamp(demande.page, 0, pagesTotales - 1);
                var feuillet = new List<Fiche>();
                for (int i = servie * tailleDePage; i < triees.Count && i < (servie + 1) * tailleDePage; i++) feuillet.Add(triees[i]);
                fini(new Page { succes = true, fiches = feuillet, page = servie, pages = triees.Count == 0 ? 1 : pagesTotales });
            }

            int Rang(Fiche fiche) => rangs.TryGetValue(fiche.Identifiant, out int rang) ? rang : int.MaxValue;
        }
    }
}
