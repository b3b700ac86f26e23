using UnityEngine;

namespace SOLVEDEX.UI2
{
    // D21 #2 — Les motifs du signalement d'un joueur, en liste fermée.
    // WHY : Un motif inconnu n'a pas de libellé.
    // HOW : Six motifs, chacun avec son terme ; « Autre motif » exige
    // de nommer le motif.
    /*
        ┌──────────┬───────────┬───────────────────────────────────────────────┐
        │  motif   │ terme     │ refus local mesuré                            │
        ├──────────┼───────────┼───────────────────────────────────────────────┤
        │ hate     │ haine     │ —                                             │
        │ sexual   │ sexuel    │ —                                             │
        │ violence │ violence  │ —                                             │
        │ ip       │ propriété │ —                                             │
        │ text     │ texte     │ —                                             │
        │ other    │ autre     │ ui2_u5_signaler_precision_requise             │
        └──────────┴───────────┴───────────────────────────────────────────────┘
    */
    public static class UI2Signalement
    {
        public const string Tag = "UI2_SIGNALEMENT";
        public const string MotifHaine = "hate";
        public const string MotifSexuel = "sexual";
        public const string MotifViolence = "violence";
        public const string MotifPropriete = "ip";
        public const string MotifTexte = "text";
        public const string MotifAutre = "other";

        public static readonly string[] Motifs = { MotifHaine, MotifSexuel, MotifViolence, MotifPropriete, MotifTexte, MotifAutre };

        // La précision est bornée à 200 caractères après rognage.
        public const int LongueurMaximaleDeLaPrecision = 200;

        public static string TermeDuMotif(string motif)
        {
            // Only the six exact lowercase codes match; any other value, null included, logs a
            // warning and returns an empty term.
            switch (motif)
            {
                case MotifHaine: return "ui2_u5_motif_haine";
                case MotifSexuel: return "ui2_u5_motif_sexuel";
                case MotifViolence: return "ui2_u5_motif_violence";
                case MotifPropriete: return "ui2_u5_motif_propriete";
                case MotifTexte: return "ui2_u5_motif_texte";
                case MotifAutre: return "ui2_u5_motif_autre";
            }
            Debug.LogWarning("[BBBUI2] " + Tag + " motif inconnu=" + (motif ?? "(nul)") + " consequence=libelle-vide");
            return string.Empty;
        }

        // « Autre motif » exige de nommer le motif : cochable sans, le joueur
        // n'apprendrait son refus qu'à l'envoi.
        public static bool PrecisionRequise(string motif)
        {
            return string.Equals(motif, MotifAutre, System.StringComparison.Ordinal);
        }

        // Le refus d'envoi du formulaire, avant tout appel serveur : la clef du
        // message sous le bouton, ou une chaîne vide si l'envoi est permis.
        public static string RefusDEnvoi(string motif, string precision)
        {
            // Checks run in order: no reason, then missing detail for "other", then length, so one
            // key comes back at a time.
            if (string.IsNullOrEmpty(motif)) return "ui2_u5_signaler_sans_motif";
            string corps = (precision ?? string.Empty).Trim();
            // A detail of only spaces counts as missing.
            if (PrecisionRequise(motif) && corps.Length == 0) return "ui2_u5_signaler_precision_requise";
            if (corps.Length > LongueurMaximaleDeLaPrecision) return "ui2_u5_signaler_precision_longue";
            return string.Empty;
        }

        // La précision envoyée : rognée, jamais de chaîne nulle sur le fil.
        public static string Normaliser(string precision)
        {
            string corps = (precision ?? string.Empty).Trim();
            // Cuts to exactly 200 chars instead of refusing, so Normaliser also bounds text that
            // RefusDEnvoi would reject.
            if (corps.Length > LongueurMaximaleDeLaPrecision) return corps.Substring(0, LongueurMaximaleDeLaPrecision);
            return corps;
        }
    }
}
