/*
 * Turns a JSON gallery page from the server into a UI2Galerie.Page with its Fiche entries, and
 * builds the JSON body of a content report. LirePage checks that the text is an object with
 * unique, present top-level keys and valid paging numbers. It then passes each item to
 * LireUneFiche, which checks kind, slot, author, grade, version, receipt and descriptor, and drops
 * unreadable entries one by one with a warning. LireLeDescripteur fills a content descriptor only
 * when its id matches the entry's id, and keeps a portrait URL only on the expected route.
 * CorpsDUnSignalement writes the report JSON by hand, quoting strings through Citer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2GalerieContrat
    {
        public const string Tag = "UI2_GALERIE_CONTRAT";

        /// <summary>
        /// Each key must be found at the top level. A lookup that returns null counts as a missing
        /// key and rejects the whole page.
        /// </summary>
        public static readonly string[] ClefsDeLaPage =
        {
            "items", "page", "page_size", "total", "has_next"
        };
        public static readonly string[] ClefsDeLaFiche =
        {
            "kind", "id", "slot", "author_pseudo", "grade", "content_version", "descriptor", "exposure_receipt"
        };

        /// <summary>
        /// TryEnum's index is cast straight to UI2Galerie.Sorte, and CorpsDUnSignalement picks
        /// index 1 for cosmetics and 0 otherwise. The array order must therefore match that enum's
        /// values.
        /// </summary>
        public static readonly string[] MotsDeSorteServis = { "creature", "cosmetic" };

        // ---------------------------------------------------------------
        // Page

        public static bool LirePage(string brut, out UI2Galerie.Page page, out string raison)
        {
            // The out page is filled with an empty list and one page before any check. A failed
            // parse still hands back usable defaults with succes left false.
            page = new UI2Galerie.Page();
            page.fiches = new List<UI2Galerie.Fiche>();
            page.pages = 1;
            raison = string.Empty;

            string objet = (brut ?? string.Empty).Trim();
            if (!UI2LectureStricte.EstObjet(objet)) { raison = "corps-hors-forme"; return false; }
            string clefDouble;
            // Duplicated top-level keys reject the page, so no single value has to be chosen among
            // several.
            if (!UI2LectureStricte.ClefsUniquesAuPremierNiveau(objet, out clefDouble))
            {
                raison = "clef-double:" + clefDouble;
                return false;
            }
            // L'absence d'une seule clef écarte la page entière: c'est
            // un signe de désaccord, pas une information troublée à corriger.
            for (int i = 0; i < ClefsDeLaPage.Length; i++)
            {
                if (UI2Loadout.ValeurAuPremierNiveau(objet, ClefsDeLaPage[i]) == null)
                {
                    raison = "clef-absente:" + ClefsDeLaPage[i];
                    return false;
                }
            }

            int pageNum;
            int taillePage;
            int total;
            bool plusDePages;
            List<string> itemsBruts;
            string raisonItems;
            // Bounds are page ≥ 1, page_size ≥ 1 and total ≥ 0. The page_size check also keeps the
            // division when computing the page count from dividing by zero.
            if (!UI2LectureStricte.TryEntier(Champ(objet, "page"), out pageNum) || pageNum < 1) { raison = "borne:page"; return false; }
            if (!UI2LectureStricte.TryEntier(Champ(objet, "page_size"), out taillePage) || taillePage < 1) { raison = "borne:page_size"; return false; }
            if (!UI2LectureStricte.TryEntier(Champ(objet, "total"), out total) || total < 0) { raison = "borne:total"; return false; }
            if (!UI2LectureStricte.TryBooleen(Champ(objet, "has_next"), out plusDePages)) { raison = "type:has_next"; return false; }
            if (!UI2LectureStricte.TryObjets(Champ(objet, "items"), out itemsBruts, out raisonItems))
            {
                raison = "type:items:" + raisonItems;
                return false;
            }

            // Les fiches inintelligibles sont écartées une à une, en gardant le reste.
            var fiches = new List<UI2Galerie.Fiche>(itemsBruts.Count);
            // Each raw item is parsed on its own. LireUneFiche logs its own rejection through
            // Ecarter, so a failed item is simply skipped here.
            for (int i = 0; i < itemsBruts.Count; i++)
            {
                UI2Galerie.Fiche fiche;
                if (!LireUneFiche(itemsBruts[i], out fiche)) continue;
                fiches.Add(fiche);
            }
            // Une page qui en annonçait mais n'en laisse aucune est illisible en
            // bloc, jamais réduite à une liste vide que l'on prendrait pour "rien".
            if (itemsBruts.Count > 0 && fiches.Count == 0)
            {
                raison = "fiches-toutes-illisibles";
                return false;
            }

            page.succes = true;
            page.fiches = fiches;
            page.page = UI2Galerie.PageDuModele(pageNum);
            // The page count is the total divided by page size, rounded up, with a floor of one.
            // For example, total 45 and page_size 20 give 2.25, which rounds to 3. A total of 0
            // gives 0, which Max raises to 1.
            page.pages = Mathf.Max(1, Mathf.CeilToInt((float)total / taillePage));
            return true;
        }

        // ---------------------------------------------------------------
        // Une fiche

        public static bool LireUneFiche(string objet, out UI2Galerie.Fiche fiche)
        {
            // These defaults stand when the slot is served as null, so a body entry ends up with
            // slot Aucun.
            fiche = new UI2Galerie.Fiche();
            fiche.auteur = string.Empty;
            fiche.recuDExposition = string.Empty;
            fiche.emplacement = UI2CreationContrat.Emplacement.Aucun;

            string brut = (objet ?? string.Empty).Trim();
            // No id has been read yet, so the log uses a placeholder id. It stays "(inconnue)"
            // until the id field is parsed.
            if (!UI2LectureStricte.EstObjet(brut)) { Ecarter("(hors-objet)", "fiche-hors-forme"); return false; }
            for (int i = 0; i < ClefsDeLaFiche.Length; i++)
            {
                if (UI2Loadout.ValeurAuPremierNiveau(brut, ClefsDeLaFiche[i]) == null)
                {
                    Ecarter("(inconnue)", "clef-absente:" + ClefsDeLaFiche[i]);
                    return false;
                }
            }

            string identifiant;
            int sorte;
            string emplacementBrut;
            string auteur;
            string grade;
            int version;
            string recu;
            // The id is read before anything else so that every later rejection can name the entry
            // in the log.
            if (!UI2LectureStricte.TryChaineNonVide(Champ(brut, "id"), out identifiant)) { Ecarter("(inconnue)", "type:id"); return false; }
            if (!UI2LectureStricte.TryEnum(Champ(brut, "kind"), MotsDeSorteServis, out sorte)) { Ecarter(identifiant, "enum:kind"); return false; }
            fiche.sorte = (UI2Galerie.Sorte)sorte;

            emplacementBrut = Champ(brut, "slot");
            // A served null means no slot, which leaves Aucun. Any other value is matched against
            // MotsDEmplacement.
            if (!UI2LectureStricte.EstNulServi(emplacementBrut))
            {
                int emplacement;
                if (!UI2LectureStricte.TryEnum(emplacementBrut, UI2CreationContrat.MotsDEmplacement, out emplacement))
                {
                    // Slot inconnu: la pièce est quand même catalogable.
                    fiche.emplacement = UI2CreationContrat.Emplacement.Inconnu;
                    // The TryChaine result is ignored here. Whatever it puts in vu goes to the
                    // unknown-value log under "gallery.slot".
                    string vu;
                    UI2LectureStricte.TryChaine(emplacementBrut, out vu);
                    UI2LectureStricte.JournaliserUneValeurInconnue("gallery.slot", vu);
                }
                else
                {
                    fiche.emplacement = (UI2CreationContrat.Emplacement)emplacement;
                }
            }
            // Le miroir ne peut pas dire "pas d'emplacement" pour une pièce, ni
            // un emplacement pour un corps; un tel mélange est une fiche que
            // l'on ne sait pas classer correctement.
            if (fiche.sorte == UI2Galerie.Sorte.Corps && fiche.emplacement != UI2CreationContrat.Emplacement.Aucun)
            {
                Ecarter(identifiant, "coherence:corps-avec-slot");
                return false;
            }
            // Inconnu counts as a slot, so a piece with an unrecognised slot passes this check and
            // is kept.
            if (fiche.sorte == UI2Galerie.Sorte.Piece && fiche.emplacement == UI2CreationContrat.Emplacement.Aucun)
            {
                Ecarter(identifiant, "coherence:piece-sans-slot");
                return false;
            }

            if (!UI2LectureStricte.TryChaine(Champ(brut, "author_pseudo"), out auteur)) { Ecarter(identifiant, "type:author_pseudo"); return false; }
            fiche.auteur = auteur;
            // A null grade, or one TryChaine cannot read, leaves the letter empty. The letter is
            // then resolved by PalierDeLaLettre with Bronze as the fallback, and a bad grade never
            // rejects the entry.
            grade = Champ(brut, "grade");
            string lettre = string.Empty;
            if (!UI2LectureStricte.EstNulServi(grade)) { UI2LectureStricte.TryChaine(grade, out lettre); }
            fiche.palier = UI2Creation.PalierDeLaLettre(lettre, UI2Creation.Palier.Bronze);

            // The content version must be an integer of at least 1. Zero, negative or non-integer
            // values drop the entry.
            if (!UI2LectureStricte.TryEntier(Champ(brut, "content_version"), out version) || version < 1)
            {
                Ecarter(identifiant, "borne:content_version");
                return false;
            }
            fiche.version = version;
            // The receipt is read with TryChaine rather than the TryChaineNonVide used for the id.
            // CorpsDUnSignalement later sends it back when the entry is reported.
            if (!UI2LectureStricte.TryChaine(Champ(brut, "exposure_receipt"), out recu))
            {
                Ecarter(identifiant, "type:exposure_receipt");
                return false;
            }
            fiche.recuDExposition = recu;

            // The descriptor's validity is decided by UI2ContenuDescripteur.Valide.
            // LireLeDescripteur leaves the id empty when the descriptor is not an object or names
            // another entry.
            fiche.descripteur = LireLeDescripteur(Champ(brut, "descriptor"), fiche.sorte, identifiant);
            if (!fiche.descripteur.Valide)
            {
                Ecarter(identifiant, "descripteur-hors-grammaire");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a descriptor from the nested object and tags it Personnage for bodies and
        /// Cosmetique otherwise. It returns early with empty fields when the text is not an object
        /// or its id differs from the entry's. The portrait is checked separately.
        /// </summary>
        static UI2ContenuDescripteur LireLeDescripteur(string brut, UI2Galerie.Sorte sorte, string identifiantDeLaFiche)
        {
            var descripteur = new UI2ContenuDescripteur();
            descripteur.id = string.Empty;
            descripteur.packageSha256 = string.Empty;
            descripteur.packageUrl = string.Empty;
            descripteur.portraitUrl = string.Empty;
            descripteur.sorte = sorte == UI2Galerie.Sorte.Corps
                ? UI2ContenuDescripteur.Sorte.Personnage
                : UI2ContenuDescripteur.Sorte.Cosmetique;

            string objet = (brut ?? string.Empty).Trim();
            // A descriptor that is not a JSON object comes back with every string field empty.
            if (!UI2LectureStricte.EstObjet(objet)) { return descripteur; }
            descripteur.id = UI2Loadout.ChaineOuVide(UI2Loadout.ValeurAuPremierNiveau(objet, "id"));
            // The comparison is ordinal, so ids that differ only in case do not match. On a
            // mismatch the id is cleared, so this descriptor cannot be attached to the entry.
            if (!string.Equals(descripteur.id, identifiantDeLaFiche, StringComparison.Ordinal))
            {
                descripteur.id = string.Empty;
                return descripteur;
            }
            descripteur.packageSha256 = UI2Loadout.ChaineOuVide(UI2Loadout.ValeurAuPremierNiveau(objet, "package_sha256"));
            descripteur.packageUrl = UI2Loadout.ChaineOuVide(UI2Loadout.ValeurAuPremierNiveau(objet, "package_url"));
            int fmt;
            // Format version and byte count are kept only when they parse as integers. Otherwise
            // they stay at their defaults without rejecting anything here.
            if (UI2LectureStricte.TryEntier(UI2Loadout.ValeurAuPremierNiveau(objet, "package_format_version"), out fmt)) { descripteur.packageFormatVersion = fmt; }
            int octets;
            if (UI2LectureStricte.TryEntier(UI2Loadout.ValeurAuPremierNiveau(objet, "package_bytes"), out octets)) { descripteur.packageBytes = octets; }

            // La vignette est lue séparément parce qu'une URL hors-route n'a pas
            // à faire perdre au joueur une pièce par ailleurs intelligible.
            string portrait = UI2Loadout.ChaineOuVide(UI2Loadout.ValeurAuPremierNiveau(objet, "portrait_url"));
            if (portrait.Length > 0)
            {
                // The portrait is kept only when RouteConforme accepts it against the route
                // expected for this kind and id.
                if (UI2ContenuDescripteur.RouteConforme(descripteur.sorte, descripteur.id, portrait,
                                                        UI2ContenuDescripteur.RouteDePortraitAttendue(descripteur.sorte, descripteur.id)))
                {
                    descripteur.portraitUrl = portrait;
                }
                else
                {
                    // The URL is passed through MasquerUneUrl before it reaches the log.
                    Debug.LogWarning("[BBBUI2] UI2_GALERIE_CONTRAT_PORTRAIT_HORS_GRAMMAIRE id=" + identifiantDeLaFiche
                                     + " url=" + UI2Loadout.MasquerUneUrl(portrait)
                                     + " consequence=fiche-conservee-sans-vignette");
                }
            }
            return descripteur;
        }

        /// <summary>
        /// Shorthand for a top-level field lookup in an object's raw text.
        /// </summary>
        static string Champ(string objet, string clef) { return UI2Loadout.ValeurAuPremierNiveau(objet, clef); }

        /// <summary>
        /// Only logs the rejection. The caller decides to return false, and LirePage keeps the rest
        /// of the page. An empty or null id is logged as "(vide)".
        /// </summary>
        static void Ecarter(string identifiant, string raison)
        {
            Debug.LogWarning("[BBBUI2] UI2_GALERIE_CONTRAT fiche ecartee id="
                             + (string.IsNullOrEmpty(identifiant) ? "(vide)" : identifiant)
                             + " raison=" + raison + " consequence=page-conservee");
        }

        // ---------------------------------------------------------------
        // Signalement

        // La galerie du joueur n'a qu'un moyen de signaler un contenu: son
        // identifiant et le reçu de la dernière page où il l'a vu servi.
        public static string CorpsDUnSignalement(UI2Galerie.Rapport rapport)
        {
            // The kind is taken from the identifier's own form. Anything not classed as Cosmetique
            // is sent as "creature".
            bool cosmetique = UI2ContenuDescripteur.SorteDeLIdentifiant(rapport.identifiant) == UI2ContenuDescripteur.Sorte.Cosmetique;
            string precision = (rapport.precision ?? string.Empty).Trim();
            // Detail is sent only when the reason is exactly "other" and the trimmed precision is
            // not empty; otherwise it is JSON null. For example, reason "other" with precision "
            // spam " sends "spam", while reason "other" with only spaces sends null.
            bool endosser = string.Equals(rapport.motif, "other", StringComparison.Ordinal) && precision.Length > 0;
            // The JSON is assembled by concatenation. Every caller-supplied string goes through
            // Citer, with null replaced by an empty string.
            return "{"
                + "\"kind\":\"" + MotsDeSorteServis[cosmetique ? 1 : 0] + "\","
                + "\"id\":" + Citer(rapport.identifiant ?? string.Empty) + ","
                + "\"exposure_receipt\":" + Citer(rapport.recuDExposition ?? string.Empty) + ","
                + "\"reason_code\":" + Citer(rapport.motif ?? string.Empty) + ","
                + "\"detail\":" + (endosser ? Citer(precision) : "null")
                + "}";
        }

        /// <summary>
        /// Wraps a value in double quotes as a JSON string literal. It escapes quote, backslash,
        /// newline, carriage return, tab and other control characters.
        /// </summary>
        static string Citer(string valeur)
        {
            string brut = valeur ?? string.Empty;
            var constructeur = new StringBuilder(brut.Length + 2);
            constructeur.Append('"');
            for (int i = 0; i < brut.Length; i++)
            {
                char c = brut[i];
                switch (c)
                {
                    case '"':  constructeur.Append("\\\""); break;
                    case '\\': constructeur.Append("\\\\"); break;
                    case '\n': constructeur.Append("\\n"); break;
                    case '\r': constructeur.Append("\\r"); break;
                    case '\t': constructeur.Append("\\t"); break;
                    default:
                        if (c < 0x20) { constructeur.Append("\\u").Append(((int)c).ToString("x4")); }
                        else { constructeur.Append(c); }
                        break;
                }
            }
            constructeur.Append('"');
            return constructeur.ToString();
        }
    }
}
