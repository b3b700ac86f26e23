/*
 * Applies the default creature slug carried in a capabilities body. It parses the body, stores the
 * slug as the preferred cast default and logs the change; when parsing fails, the previous default
 * is kept. A static flag tells the first accepted value apart from later ones, and only later
 * values notify the cosmetics layer. A helper finds where a slug sits in a cast list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Online;

namespace SOLVEDEX.UI2
{
    public static partial class UI2CreatureParDefaut
    {
        public const string Tag = "UI2_CREATURE_PAR_DEFAUT";
        public static bool Recevoir(string corpsCapacites, string source)
        {
            string slug, raison;
            if (!SolvedexLecteurDeCreatureParDefaut.TryLire(corpsCapacites, out slug, out raison))
            {
                // A missing body is ignored silently; every other refusal reason is logged as a
                // warning.
                if (!string.Equals(raison, "corps-absent", StringComparison.Ordinal))
                {
                    Debug.LogWarning("[BBBUI2] " + Tag +
                        " source=" + (source ?? "(inconnue)") +
                        " lecture=refusee raison=" + raison +
                        " consequence=defaut-precedent-garde");
                }
                return false;
            }
            // premiere is read before recu is set. recu stays set even when SetPreferred then
            // rejects the slug.
            var premiere = !recu;
            recu = true;
            var avant = OnlineCastDefault.Preferred;
            if (!OnlineCastDefault.SetPreferred(slug, "capabilities:" + (source ?? "(inconnue)"))) return false;
            Debug.Log("[BBBUI2] " + Tag +
                " source=" + (source ?? "(inconnue)") +
                " servi=" + (slug.Length == 0 ? "(absent)" : slug) +
                " avant=" + (avant.Length == 0 ? "(aucun)" : avant) +
                " premiere=" + (premiere ? 1 : 0));
            // The first value is the initial setup, so only a change that comes after it is
            // signalled.
            if (!premiere) UI2Cosmetiques.SignalerLeDefautChange(slug.Length == 0 ? "(constante)" : slug);
            return true;
        }
        public static void ResetForTests()
        {
            recu = false;
        }
        public static string Choisir(IList<string> cast)
        {
            OnlineCastDefaultSource _;
            return Choisir(cast, out _);
        }
        /// <summary>
        /// Returns the index of the first non-empty entry that equals the slug's display name
        /// (ignoring case) or that matches it through SameSlug. Because &amp;&amp; binds tighter
        /// than ||, a SameSlug match counts even when the display name is empty. Returns -1 for a
        /// null or empty slug or when nothing matches.
        /// </summary>
        private static int Position(IList<string> cast, string slug)
        {
            if (string.IsNullOrEmpty(slug)) return -1;
            var nom = UI2CreatureCatalog.NomAffichable(slug);
            for (int i = 0; i < cast.Count; i++)
            {
                var entree = cast[i];
                if (string.IsNullOrEmpty(entree)) continue;
                if (nom.Length > 0 && string.Equals(entree, nom, StringComparison.OrdinalIgnoreCase)
                    || OnlineCastDefault.SameSlug(entree, slug)) return i;
            }
            return -1;
        }
        private static bool recu;
    }
}
