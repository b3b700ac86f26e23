namespace SOLVEDEX.UI2
{
    using System;
    using System.Globalization;
    using I2.Loc;
    using TMPro;
    using UnityEngine;

    /// <summary>
    /// La pagination des demandes d'ami, par pages de cinquante lignes.
    /// </summary>
    public static class UI2PagesDeDemandes
    {
        /// <summary>Nombre de demandes par page.</summary>
        public const int LignesParPage = 50;

        public const string NomDeLaLigne = "NavigationDesDemandes";
        public const string TermeLegende = "ui2_demandes_page_legende";
        public const string TermePrecedentes = "ui2_demandes_page_precedentes";
        public const string TermeSuivantes = "ui2_demandes_page_suivantes";

        public const string Tag = "UI2_DEMANDES_PAGE";

        /// <summary>Nombre de pages ; au moins une, même sans demande.</summary>
        public static int NombreDePages(int total)
        {
            // Ceiling division with one page at minimum: 0 gives 1, 50 gives 1, 51 gives 2, 115
            // gives 3. A total close to int.MaxValue would overflow the addition.
            return total <= 0 ? 1 : (total + LignesParPage - 1) / LignesParPage;
        }

        /// <summary>Vrai si les demandes ne tiennent pas sur une page.</summary>
        public static bool APlusieursPages(int total)
        {
            // Exactly fifty requests still fit on one page.
            return total > LignesParPage;
        }

        /// <summary>La page ramenée dans les bornes.</summary>
        public static int Borner(int page, int total)
        {
            // Out-of-range pages are clamped rather than rejected: with 115 requests, page 7
            // becomes 2 and page -1 becomes 0.
            return Mathf.Clamp(page, 0, NombreDePages(total) - 1);
        }

        /// <summary>Premier rang de la page : 0, cinquante, cent…</summary>
        public static int Debut(int page, int total)
        {
            return Borner(page, total) * LignesParPage;
        }

        /// <summary>Fin de la page, exclue. La dernière est courte quand le total n'est pas un multiple de cinquante.</summary>
        public static int Fin(int page, int total)
        {
            // Page 2 of 115 gives Debut 100 and Fin 115; a negative total is treated as 0, so the
            // range is empty.
            return Math.Min(Math.Max(total, 0), Debut(page, total) + LignesParPage);
        }

        /// <summary>Vrai s'il existe une page avant celle-ci.</summary>
        public static bool APrecedente(int page, int total)
        {
            return Borner(page, total) > 0;
        }

        /// <summary>Vrai s'il existe une page après celle-ci.</summary>
        public static bool ASuivante(int page, int total)
        {
            return Borner(page, total) < NombreDePages(total) - 1;
        }

        /// <summary>Vrai quand la page est la dernière.</summary>
        public static bool EstLaDerniere(int page, int total)
        {
            return !ASuivante(page, total);
        }

        /// <summary>Légende de la ligne : « Requests 51 to 100 of 115 », localisée.</summary>
        public static string Legende(int page, int total, string langue)
        {
            // Numbers are formatted with the invariant culture so digit grouping does not vary by
            // language. With 0 requests the caption reads "1 to 0 of 0".
            return UI2Strings.Format(
                TermeLegende,
                langue,
                "Requests {0} to {1} of {2}",
                (Debut(page, total) + 1).ToString(CultureInfo.InvariantCulture),
                Fin(page, total).ToString(CultureInfo.InvariantCulture),
                total.ToString(CultureInfo.InvariantCulture)
            );
        }

        /// <summary>
        /// Transforme une ligne de demande en ligne de navigation : masque l'avatar, l'activité et la pastille, écrit la légende
        /// et n'affiche que les boutons précédent / suivant utiles.
        /// </summary>
        public static void Habiller(
            Transform ligne,
            TMP_Text pseudo,
            UI2ButtonStyle precedentes,
            UI2ButtonStyle suivantes,
            int page,
            int total,
            string langue
        )
        {
            if (ligne == null)
            {
                return;
            }
            // The row is renamed, so a row reused for navigation can be told apart from a request
            // row by its name.
            ligne.gameObject.name = NomDeLaLigne;
            // Recursive depth-first search; only the first child named "Avatar" is hidden.
            Transform avatarDuJeu = Chercher(ligne, "Avatar");
            if (avatarDuJeu != null)
            {
                avatarDuJeu.gameObject.SetActive(false);
            }
            // L'activité et son bandeau n'ont pas de sens sur une ligne de navigation.
            UI2AmiLigne contrat = ligne.GetComponent<UI2AmiLigne>();
            if (contrat != null)
            {
                if (contrat.activite != null) {
                    contrat.activite.gameObject.SetActive(false);
                    Transform bandeau = contrat.activite.transform.parent;
                    // The parent is hidden only when it is a separate UI2Surface, never the row
                    // itself, so the navigation row stays visible.
                    if (bandeau != null && bandeau != ligne && bandeau.GetComponent<UI2Surface>() != null) {
                        bandeau.gameObject.SetActive(false);
                    }
                }
                if (contrat.pastille != null)
                {
                    contrat.pastille.gameObject.SetActive(false);
                }
            }
            if (pseudo != null)
            {
                Localize localizeDePseudo = pseudo.GetComponent<Localize>();
                if (localizeDePseudo != null)
                {
                    // The Localize term is cleared and the component disabled so I2 does not
                    // overwrite the caption; rich text is off, so the caption is shown as written.
                    localizeDePseudo.mTerm = string.Empty;
                    localizeDePseudo.enabled = false;
                }
                pseudo.richText = false;
                pseudo.text = Legende(page, total, langue);
            }
            HabillerLeGeste(precedentes, TermePrecedentes, "PREVIOUS", langue, APrecedente(page, total));
            HabillerLeGeste(suivantes, TermeSuivantes, "NEXT", langue, ASuivante(page, total));
        }

        private static void HabillerLeGeste(
            UI2ButtonStyle geste,
            string terme,
            string repli,
            string langue,
            bool utile
        )
        {
            if (geste == null)
            {
                return;
            }
            // Buttons with nowhere to go are hidden rather than disabled; on a single page both
            // disappear.
            geste.gameObject.SetActive(utile);
            UI2BoutonClair habilleur = geste.GetComponent<UI2BoutonClair>();
            if (habilleur != null && habilleur.pictogramme != null)
            {
                habilleur.pictogramme.gameObject.SetActive(false);
            }
            if (geste.label == null)
            {
                return;
            }
            Localize localize = geste.label.GetComponent<Localize>();
            if (localize != null)
            {
                // The Localize term is set as well as the text, so a later language change keeps
                // the label in step with it.
                localize.mTerm = terme;
            }
            geste.label.gameObject.SetActive(true);
            geste.label.text = UI2Strings.Resolve(terme, langue, repli);
        }

        private static Transform Chercher(Transform racine, string nom)
        {
            for (int i = 0; i < racine.childCount; i++)
            {
                Transform enfant = racine.GetChild(i);
                if (enfant.name == nom)
                {
                    return enfant;
                }
                Transform trouve = Chercher(enfant, nom);
                if (trouve != null)
                {
                    return trouve;
                }
            }
            return null;
        }
    }
}
