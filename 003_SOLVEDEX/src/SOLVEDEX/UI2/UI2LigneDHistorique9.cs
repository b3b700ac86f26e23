using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La ligne d'historique du volet du Profil : le resultat ("1st", "Victory" ou "#p"), l'etoile
    /// des victoires, le mode et son glyphe, les cartes jouees et une date courte. Depliee, elle
    /// montre le detail des cartes et la date complete.
    /// </summary>
    public sealed class UI2LigneDHistorique9 : MonoBehaviour
    {
        public CanvasGroup groupe;
        public Image etoile;
        public Image glypheDuMode;
        public Sprite glypheChacunPourSoi;
        public Sprite glypheEscouade;
        public TextMeshProUGUI resultat;
        public TextMeshProUGUI mode;
        public TextMeshProUGUI cartes;
        public TextMeshProUGUI quand;
        public Button toucher;
        public TextMeshProUGUI detail;
        public float hauteurDeRepos;
        public float yDeRepos;
        public float jourDuDepli;

        public UI2Profil.EntreeDHistorique Partie { get; private set; }

        /// <summary>
        /// Deplie ou replie la ligne : sa hauteur gagne <see cref="jourDuDepli"/> une fois depliee,
        /// elle descend de <paramref name="decalage"/> sous sa place de repos, et le detail s'ecrit.
        /// </summary>
        public void PoserLeDepli(bool depliee, float decalage, string langue)
        {
            if (toucher == null || hauteurDeRepos <= 0f)
            {
                return;
            }
            RectTransform rect = (RectTransform)transform;
            // Unfolding adds jourDuDepli to the resting height; the row is also moved down by the
            // offset from its resting y.
            Vector2 taille = new Vector2(rect.sizeDelta.x, hauteurDeRepos + (depliee ? jourDuDepli : 0f));
            Vector2 place = new Vector2(rect.anchoredPosition.x, yDeRepos - decalage);
            if (rect.sizeDelta != taille)
            {
                rect.sizeDelta = taille;
            }
            if (rect.anchoredPosition != place)
            {
                rect.anchoredPosition = place;
            }
            UI2PageDuProfil.Ecrire(detail, depliee ? Detail(Partie, langue) : string.Empty);
        }

        /// <summary>
        /// Le detail d'une partie : toutes les cartes jouees, puis le jour et l'heure.
        /// </summary>
        public static string Detail(UI2Profil.EntreeDHistorique e, string langue)
        {
            string lesCartes = UI2NomsDesCartesJouees.Toutes(e.mapName, langue);
            // A default date means no date is known, and the detail then shows only the maps.
            string laDate = e.occurredAt == default(DateTime)
                ? string.Empty
                : UI2Dates.JourLong(e.occurredAt, langue) + ", " + UI2Dates.Heure(e.occurredAt);
            if (string.IsNullOrEmpty(lesCartes))
            {
                return laDate;
            }
            return string.IsNullOrEmpty(laDate) ? lesCartes : lesCartes + " · " + laDate;
        }

        public void Montrer(bool visible)
        {
            UI2PageDuProfil.Montrer(groupe, visible);
        }

        public void Peindre(UI2Profil.EntreeDHistorique e, string langue, DateTime maintenant)
        {
            Partie = e;
            string quandCourt = QuandCourt(e.occurredAt, maintenant, langue);
            bool gagnant = e.resultat == UI2Profil.ResultatDePartie.Top1
                || e.resultat == UI2Profil.ResultatDePartie.SquadWin;
            string leResultat = e.resultat == UI2Profil.ResultatDePartie.Top1
                ? UI2Strings.Resolve("ui2_v9_res_premier", langue, "1st")
                : e.resultat == UI2Profil.ResultatDePartie.SquadWin
                    ? UI2Strings.Resolve("ui2_v9_res_victoire", langue, "Victory")
                    : UI2Strings.Format("ui2_v9_res_place", langue, "#{0}", UI2PageDuProfil.Nombre(e.placement));

            // The short relative date is part of the signature, so the row repaints when "5 min"
            // becomes "6 min" even with identical match data.
            string signature = e.historyId + "|" + e.mapName + "|" + e.placement + "|" + (int)e.resultat
                + "|" + (int)e.mode + "|" + quandCourt + "|" + langue;
            if (string.Equals(signature, this.signature, StringComparison.Ordinal))
            {
                return;
            }
            this.signature = signature;

            UI2PageDuProfil.Ecrire(resultat, leResultat);
            if (etoile != null && etoile.enabled != gagnant)
            {
                etoile.enabled = gagnant;
            }
            bool squad = e.mode == UI2Profil.ModeDePartie.Squads;
            UI2PageDuProfil.Ecrire(mode, squad
                ? UI2Strings.Resolve("ui2_v9_escouade", langue, "Squad")
                : UI2Strings.Resolve("ui2_v9_chacun_pour_soi", langue, "Free-for-all"));
            if (glypheDuMode != null)
            {
                glypheDuMode.sprite = squad ? glypheEscouade : glypheChacunPourSoi;
            }

            // La premiere carte en phrase, suivie du nombre des autres cartes jouees.
            UI2NomsDesCartesJouees.Traduire(e.mapName, langue, out string premiere, out string seconde, out int autres);
            // The second map counts as one extra, so two maps with three others show "+4".
            int enPlus = autres + (string.IsNullOrEmpty(seconde) ? 0 : 1);
            string nomDeCarte = UI2CasseDePhrase.EnPhrase(premiere ?? string.Empty);
            UI2PageDuProfil.Ecrire(cartes, enPlus > 0
                ? UI2Strings.Format("ui2_v9_cartes_plus", langue, "{0}  +{1}", nomDeCarte, UI2PageDuProfil.Nombre(enPlus))
                : nomDeCarte);
            UI2PageDuProfil.Ecrire(quand, quandCourt);
            AjusterLesCartes();
        }

        /// <summary>
        /// Les cartes prennent toute la largeur laissee libre jusqu'a la date, moins une demi-taille
        /// de police de marge.
        /// </summary>
        private void AjusterLesCartes()
        {
            RectTransform cadreDesCartes = cartes != null ? cartes.rectTransform.parent as RectTransform : null;
            RectTransform cadreDeLaDate = quand != null ? quand.rectTransform.parent as RectTransform : null;
            // Only resizes when both frames share a parent and the maps frame has a point anchor,
            // where sizeDelta equals the width.
            if (cadreDesCartes == null || cadreDeLaDate == null
                || cadreDesCartes.parent != cadreDeLaDate.parent
                || cadreDesCartes.anchorMin != cadreDesCartes.anchorMax)
            {
                return;
            }
            float finDeLaDate = cadreDeLaDate.localPosition.x + cadreDeLaDate.rect.xMax;
            float debutDesCartes = cadreDesCartes.localPosition.x + cadreDesCartes.rect.xMin;
            float largeurDeLaDate = string.IsNullOrEmpty(quand.text) ? 0f : quand.GetPreferredValues(quand.text).x;
            // The gap is the change needed so the maps frame ends half a font size before the date
            // text; its anchored position also shifts by gap times the pivot to keep its left edge
            // fixed.
            float ecart = Mathf.Max(0f, finDeLaDate - largeurDeLaDate - quand.fontSize * 0.5f - debutDesCartes)
                - cadreDesCartes.rect.width;
            if (Mathf.Abs(ecart) > 0.01f)
            {
                cadreDesCartes.sizeDelta += new Vector2(ecart, 0f);
                cadreDesCartes.anchoredPosition += new Vector2(ecart * cadreDesCartes.pivot.x, 0f);
            }
        }

        /// <summary>
        /// La date courte de la ligne : "N min" dans l'heure, "N h" le jour meme, "yesterday" la
        /// veille, sinon le jour abrege. Heure locale.
        /// </summary>
        public static string QuandCourt(DateTime quand, DateTime maintenant, string langue)
        {
            if (quand == default)
            {
                return string.Empty;
            }
            if (quand.Kind == DateTimeKind.Utc)
            {
                quand = quand.ToLocalTime();
            }
            if (maintenant.Kind == DateTimeKind.Utc)
            {
                maintenant = maintenant.ToLocalTime();
            }
            TimeSpan ecart = maintenant - quand;
            // A date in the future falls outside the hour; under a minute still shows "1 min".
            bool dansLHeure = ecart.TotalMinutes >= 0d && ecart.TotalMinutes < 60d;
            if (dansLHeure)
            {
                int minutes = Mathf.Max(1, (int)ecart.TotalMinutes);
                return UI2Strings.Format("ui2_ecrin_duree_minutes", langue, "{0} min", UI2PageDuProfil.Nombre(minutes));
            }
            bool memeJour = quand.Date == maintenant.Date;
            // The same-day check also needs a non-negative gap, so a later time today falls
            // through to the day names.
            if (memeJour && ecart.TotalHours >= 0d)
            {
                return UI2Strings.Format("ui2_ecrin_duree_heures", langue, "{0} h", UI2PageDuProfil.Nombre((int)ecart.TotalHours));
            }
            DateTime veille = maintenant.Date.AddDays(-1d);
            return quand.Date == veille
                ? UI2Strings.Resolve("ui2_v9_hier_court", langue, "yesterday")
                : UI2Dates.JourAbrege(quand, langue);
        }

        /// <summary>
        /// "N min ago" dans l'heure, "N h ago" le jour meme, "yesterday, HH:mm" la veille, sinon
        /// le jour en lettres. Heure locale.
        /// </summary>
        public static string Quand(DateTime quand, DateTime maintenant, string langue)
        {
            if (quand == default)
            {
                return string.Empty;
            }
            // Les deux dates en heure locale.
            if (quand.Kind == DateTimeKind.Utc)
            {
                quand = quand.ToLocalTime();
            }
            if (maintenant.Kind == DateTimeKind.Utc)
            {
                maintenant = maintenant.ToLocalTime();
            }
            TimeSpan ecart = maintenant - quand;
            // Moins d'une heure : en minutes entieres, au moins une.
            if (ecart.TotalMinutes < 60d && ecart.TotalMinutes >= 0d)
            {
                return UI2Strings.Format("ui2_v9_il_y_a_min", langue, "{0} min ago", UI2PageDuProfil.Nombre(Mathf.Max(1, (int)ecart.TotalMinutes)));
            }
            if (quand.Date == maintenant.Date && ecart.TotalHours >= 0d)
            {
                return UI2Strings.Format("ui2_v9_il_y_a_h", langue, "{0} h ago", UI2PageDuProfil.Nombre((int)ecart.TotalHours));
            }
            if (quand.Date == maintenant.Date.AddDays(-1d))
            {
                return UI2Strings.Format("ui2_v9_hier", langue, "yesterday, {0}", UI2Dates.Heure(quand));
            }
            return UI2Dates.JourEnLettres(quand, langue);
        }

        string signature;
    }
}
