/*
 * Turns one or two help keys into at most four drawable pieces and a matching line of words, for
 * the current input device, gamepad family and language. Resoudre fills two parallel arrays, one
 * of pieces and one of words, through Ajouter. Ajouter sends "jeu." keys to a fixed table of game
 * actions and every other key to the action table of UI2PadGlyphes.Current. Each branch ends in
 * Poser, which writes one slot and returns the next free index, so every helper takes and returns
 * the running count n. The second key is appended after a " / " separator only if it fits whole.
 */
using System;
using System.Text;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2TableDesAides
    {
        /// <summary>
        /// Action ids handed to UI2Commandes to look up the bound key, pole or pad element.
        /// </summary>
        private const int ActionHorizontale = 0;
        private const int ActionVerticale = 1;
        private const int ActionDash = 2;
        private const int ActionMelee = 3;
        private const int ActionLancer = 4;
        /// <summary>
        /// Capacity of both arrays; any piece beyond this count is dropped by Poser.
        /// </summary>
        public const int SiegeDecrit = 4;

        /// <summary>
        /// Resolves with the live device genre, pad family and language code; the overload below
        /// takes them as arguments.
        /// </summary>
        public static UI2AideResolue Resoudre(string cle, string cleDeux = null)
        {
            return Resoudre(cle, cleDeux, UI2Peripherique.Courant,
                UI2Peripherique.Famille, UI2Strings.CurrentLanguageCode());
        }

        public static UI2AideResolue Resoudre(string cle, string cleDeux,
            UI2Peripherique.Genre genre, UI2PadDisposition famille,
            string langue)
        {
            var pieces = new UI2PieceDAide[SiegeDecrit];
            var mots = new string[SiegeDecrit];
            // The first key always starts at slot 0; total is how many slots it filled, from 0 to
            // 4.
            int total = Ajouter(cle, genre, famille, langue, pieces, mots, 0);
            // -1 means no " / " separator is written.
            int indiceDeuxDotConnecteur = -1;

            if (!string.IsNullOrEmpty(cleDeux))
            {
                // The second key is resolved into its own arrays so that a key that would overflow
                // leaves the first key's result untouched.
                var deux = new UI2PieceDAide[SiegeDecrit];
                var motsDeux = new string[SiegeDecrit];
                int naDeux = Ajouter(cleDeux, genre, famille, langue,
                    deux, motsDeux, 0);
                // Appended all or nothing: after a keyboard "jeu.deplacer", which fills all 4
                // slots, any second key that yields pieces is discarded.
                if (naDeux > 0 && total + naDeux <= SiegeDecrit)
                {
                    // When the first key produced nothing, the second key's pieces start at slot 0
                    // with no leading separator.
                    indiceDeuxDotConnecteur = total > 0 ? total : -1;
                    Array.Copy(deux, 0, pieces, total, naDeux);
                    Array.Copy(motsDeux, 0, mots, total, naDeux);
                    total += naDeux;
                }
            }

            var sortie = new StringBuilder();
            for (int i = 0; i < total; i++)
            {
                // The separator slot gets " / ", other slots after the first get a space. For
                // example, "jeu.frapper" with "jeu.lancer" on keyboard gives total 2 and connector
                // 1, so the text is the left-click word, " / ", then the right-click word.
                sortie.Append(i == indiceDeuxDotConnecteur ? " / "
                    : i > 0 ? " " : string.Empty).Append(mots[i]);
            }

            // Slots from total up to 4 keep their default values; the result carries total so
            // readers can ignore them.
            return new UI2AideResolue(pieces, total, indiceDeuxDotConnecteur,
                genre, famille, sortie.ToString());
        }

        /// <summary>
        /// Answers whether the key is recognised, not whether it resolves to any piece for the
        /// current device.
        /// </summary>
        public static bool Connait(string cle)
        {
            if (string.IsNullOrEmpty(cle))
            {
                return false;
            }
            // These game keys are accepted by name alone, without consulting the glyph table.
            switch (cle)
            {
                case "jeu.pouvoir":
                case "jeu.frapper":
                case "jeu.lancer":
                case "jeu.deplacer":
                case "jeu.viser":
                case "jeu.rattraper":
                case "jeu.foncer":
                    return true;
            }
            // Any other key is known only when a glyph table exists and returns an entry with a
            // non-empty action key.
            var glyphes = UI2PadGlyphes.Current;
            return glyphes != null
                && !string.IsNullOrEmpty(glyphes.ActionPourCle(cle).cleAction);
        }

        /// <summary>
        /// Null or empty keys add nothing and return n unchanged; the "jeu." prefix test is ordinal
        /// and case-sensitive.
        /// </summary>
        private static int Ajouter(string cle, UI2Peripherique.Genre genre,
            UI2PadDisposition famille, string langue,
            UI2PieceDAide[] pieces, string[] mots, int n)
        {
            if (string.IsNullOrEmpty(cle))
            {
                return n;
            }
            return cle.StartsWith("jeu.", StringComparison.Ordinal)
                ? AjouterDuJeu(cle, genre, famille, langue, pieces, mots, n)
                : AjouterDeLInterface(cle, genre, famille, langue, pieces, mots, n);
        }

        /// <summary>
        /// Game keys with no case below add nothing and return n unchanged.
        /// </summary>
        private static int AjouterDuJeu(string cle, UI2Peripherique.Genre genre,
            UI2PadDisposition famille, string langue,
            UI2PieceDAide[] pieces, string[] mots, int n)
        {
            switch (cle)
            {
                case "jeu.deplacer":
                    // On keyboard and mouse, movement is four key pieces: vertical positive,
                    // horizontal negative, vertical negative, horizontal positive. Each call
                    // returns the index the next one writes to.
                    if (genre == UI2Peripherique.Genre.ClavierSouris)
                    {
                        n = Touche(UI2Commandes.ToucheDuPole
                            (ActionVerticale, Rewired.Pole.Positive),
                            langue, pieces, mots, n);
                        n = Touche(UI2Commandes.ToucheDuPole
                            (ActionHorizontale, Rewired.Pole.Negative),
                            langue, pieces, mots, n);
                        n = Touche(UI2Commandes.ToucheDuPole
                            (ActionVerticale, Rewired.Pole.Negative),
                            langue, pieces, mots, n);
                        return Touche(UI2Commandes.ToucheDuPole
                            (ActionHorizontale, Rewired.Pole.Positive),
                            langue, pieces, mots, n);
                    }
                    // On a gamepad, one piece shows the element bound to the horizontal action.
                    if (genre == UI2Peripherique.Genre.Manette)
                    {
                        return Manette(UI2Commandes.ElementDeLAction
                            (ActionHorizontale), famille, langue,
                            pieces, mots, n);
                    }
                    // Any genre other than keyboard-mouse or gamepad gets a stick piece with a
                    // ring symbol and the touch-joystick word.
                    return Poser(new UI2PieceDAide(UI2FormeDAide.Stick,
                            string.Empty, UI2SymboleDAide.Anneau,
                            string.Empty),
                        Mot("ui2_t2_tactile_joystick", langue),
                        pieces, mots, n);
                case "jeu.viser":
                    if (genre == UI2Peripherique.Genre.ClavierSouris)
                    {
                        return Souris(UI2SymboleDAide.Souris, "ui2_t2_souris",
                            langue, pieces, mots, n);
                    }
                    if (genre == UI2Peripherique.Genre.Manette)
                    {
                        return Manette(UI2PadElement.StickDroit, famille,
                            langue, pieces, mots, n);
                    }
                    // The touch case for aiming reuses the Frisbee icon and term of the throw
                    // action.
                    return Tactile("UI2_IcoClair_Frisbee",
                        "ui2_t2_tactile_lancer", langue, pieces, mots, n);
                case "jeu.lancer":
                    return DuJeu(ActionLancer,
                        UI2SymboleDAide.SourisDroite, "ui2_t2_clic_droit",
                        "UI2_IcoClair_Frisbee", "ui2_t2_tactile_lancer",
                        genre, famille, langue, pieces, mots, n);
                case "jeu.frapper":
                    return DuJeu(ActionMelee,
                        UI2SymboleDAide.SourisGauche, "ui2_t2_clic_gauche",
                        "UI2_IcoClair_HandFist", "ui2_t2_tactile_melee",
                        genre, famille, langue, pieces, mots, n);
                case "jeu.foncer":
                    if (genre == UI2Peripherique.Genre.ClavierSouris)
                    {
                        // The dash key is looked up with LeftShift passed as the second argument.
                        return Touche(UI2Commandes.ToucheDeLAction
                            (ActionDash, KeyCode.LeftShift),
                            langue, pieces, mots, n);
                    }
                    if (genre == UI2Peripherique.Genre.Manette)
                    {
                        return Manette(UI2Commandes.ElementDeLAction
                            (ActionDash), famille, langue,
                            pieces, mots, n);
                    }
                    return Tactile("UI2_IcoClair_Dash",
                        "ui2_t2_tactile_dash", langue, pieces, mots, n);
            }
            return n;
        }

        /// <summary>
        /// Shared dispatch for single-button actions: a mouse button on keyboard, the bound pad
        /// element on gamepad, and an icon for every other genre.
        /// </summary>
        private static int DuJeu(int action, UI2SymboleDAide clic,
            string termeDuClic, string icone, string termeTactile,
            UI2Peripherique.Genre genre, UI2PadDisposition famille,
            string langue, UI2PieceDAide[] pieces, string[] mots, int n)
        {
            switch (genre)
            {
                case UI2Peripherique.Genre.ClavierSouris:
                    return Souris(clic, termeDuClic, langue,
                        pieces, mots, n);
                case UI2Peripherique.Genre.Manette:
                    return Manette(UI2Commandes.ElementDeLAction(action),
                        famille, langue, pieces, mots, n);
                default:
                    return Tactile(icone, termeTactile, langue,
                        pieces, mots, n);
            }
        }

        private static int AjouterDeLInterface(string cle,
            UI2Peripherique.Genre genre, UI2PadDisposition famille,
            string langue, UI2PieceDAide[] pieces, string[] mots, int n)
        {
            var glyphes = UI2PadGlyphes.Current;
            // Without a glyph table a default entry is used; its action key is null, so the check
            // below returns n.
            var action = glyphes != null
                ? glyphes.ActionPourCle(cle)
                : default(UI2PadGlyphes.EntreeAction);
            if (string.IsNullOrEmpty(action.cleAction))
            {
                return n;
            }
            switch (genre)
            {
                case UI2Peripherique.Genre.ClavierSouris:
                    // A keyboard entry with no bound key adds nothing.
                    return action.touche != KeyCode.None
                        ? Touche(action.touche, langue, pieces, mots, n)
                        : n;
                case UI2Peripherique.Genre.Manette:
                    return Manette(action.element, famille, langue,
                        pieces, mots, n);
                default:
                    // Under touch, only the "pause" and "scores" actions (case-insensitive) are
                    // shown, both with the pause icon; others add nothing.
                    return string.Equals(action.cleAction, "pause",
                            StringComparison.OrdinalIgnoreCase)
                        || string.Equals(action.cleAction, "scores",
                            StringComparison.OrdinalIgnoreCase)
                        ? Tactile("UI2_IcoClair_Pause",
                            "ui2_t2_tactile_pause", langue, pieces, mots, n)
                        : n;
            }
        }

        private static int Touche(KeyCode touche, string langue,
            UI2PieceDAide[] pieces, string[] mots, int n)
        {
            // An unbound key still gets a piece, labelled with the localized missing-key word in
            // upper case. The same string is both the key cap label and the word.
            string nom = touche == KeyCode.None
                ? UI2Strings.Resolve("ui2_touche_absente", langue, string.Empty)
                    .ToUpperInvariant()
                : UI2Commandes.NomDeTouche(touche, langue);
            return Poser(new UI2PieceDAide(UI2FormeDAide.Touche, nom,
                UI2SymboleDAide.Aucun, string.Empty), nom, pieces, mots, n);
        }

        private static int Souris(UI2SymboleDAide symbole, string terme,
            string langue, UI2PieceDAide[] pieces, string[] mots, int n)
        {
            // Mouse pieces carry no label; the symbol tells which button and the word is the
            // localized term.
            return Poser(new UI2PieceDAide(UI2FormeDAide.Souris, string.Empty,
                symbole, string.Empty), Mot(terme, langue),
                pieces, mots, n);
        }

        private static int Tactile(string icone, string terme, string langue,
            UI2PieceDAide[] pieces, string[] mots, int n)
        {
            // Touch pieces draw a named icon; the icon name is passed as the piece's last
            // argument.
            return Poser(new UI2PieceDAide(UI2FormeDAide.Toucher,
                string.Empty, UI2SymboleDAide.Icone, icone),
                Mot(terme, langue), pieces, mots, n);
        }

        private static int Manette(UI2PadElement element,
            UI2PadDisposition famille, string langue,
            UI2PieceDAide[] pieces, string[] mots, int n)
        {
            // Only the PlayStation family switches to PlayStation symbols and names; every other
            // family uses the letter layout.
            bool ps = famille == UI2PadDisposition.PlayStation;
            string lettre = LettreDeManette(element, ps);
            switch (element)
            {
                case UI2PadElement.A:
                case UI2PadElement.B:
                case UI2PadElement.X:
                case UI2PadElement.Y:
                    // On non-PlayStation pads the face letter is both the piece label and the
                    // word.
                    if (!ps)
                    {
                        // La lettre se lit deja !
                        return Poser(new UI2PieceDAide(UI2FormeDAide.Face,
                            lettre, UI2SymboleDAide.Aucun, string.Empty),
                            lettre, pieces, mots, n);
                    }
                    // PlayStation face buttons map by position: A to cross, B to circle, X to
                    // square, Y to triangle. They have no label and use a localized word.
                    var symbole = element == UI2PadElement.A
                        ? UI2SymboleDAide.Croix
                        : element == UI2PadElement.B
                            ? UI2SymboleDAide.Rond
                            : element == UI2PadElement.X
                                ? UI2SymboleDAide.Carre
                                : UI2SymboleDAide.Triangle;
                    string terme = element == UI2PadElement.A
                        ? "ui2_t2_croix"
                        : element == UI2PadElement.B
                            ? "ui2_t2_rond"
                            : element == UI2PadElement.X
                                ? "ui2_t2_carre"
                                : "ui2_t2_triangle";
                    return Poser(new UI2PieceDAide(UI2FormeDAide.Face,
                        string.Empty, symbole, string.Empty),
                        Mot(terme, langue), pieces, mots, n);
                case UI2PadElement.LB:
                case UI2PadElement.RB:
                    // Shoulders and triggers show their letter, for example "L1" on PlayStation or
                    // "LB" otherwise, as both label and word.
                    return Poser(new UI2PieceDAide(UI2FormeDAide.Epaule,
                        lettre, UI2SymboleDAide.Aucun, string.Empty),
                        lettre, pieces, mots, n);
                case UI2PadElement.LT:
                case UI2PadElement.RT:
                    return Poser(new UI2PieceDAide(UI2FormeDAide.Gachette,
                        lettre, UI2SymboleDAide.Aucun, string.Empty),
                        lettre, pieces, mots, n);
                case UI2PadElement.StickGauche:
                case UI2PadElement.StickDroit:
                    // Sticks show the letter on the piece, for example "L3" or "LS", but use a
                    // localized word for the text.
                    return Poser(new UI2PieceDAide(UI2FormeDAide.Stick,
                        lettre, UI2SymboleDAide.Aucun, string.Empty),
                        Mot(element == UI2PadElement.StickGauche
                            ? "ui2_t2_stick_gauche" : "ui2_t2_stick_droit",
                            langue), pieces, mots, n);
                case UI2PadElement.Croix:
                    return Poser(new UI2PieceDAide(UI2FormeDAide.Croix,
                        string.Empty, UI2SymboleDAide.Plus, string.Empty),
                        Mot("ui2_t2_croix_directionnelle", langue),
                        pieces, mots, n);
                case UI2PadElement.Vue:
                    // The view button uses the share symbol and word on PlayStation, and two
                    // squares with the view word otherwise.
                    return Poser(new UI2PieceDAide(UI2FormeDAide.BoutonDeVue,
                        string.Empty, ps ? UI2SymboleDAide.Partager
                            : UI2SymboleDAide.DeuxCarres, string.Empty),
                        Mot(ps ? "ui2_t2_partager" : "ui2_t2_vue", langue),
                        pieces, mots, n);
                case UI2PadElement.Menu:
                    return Poser(new UI2PieceDAide(UI2FormeDAide.BoutonDeMenu,
                        string.Empty, UI2SymboleDAide.TroisTraits,
                        string.Empty), Mot(ps ? "ui2_t2_options"
                            : "ui2_t2_menu", langue),
                        pieces, mots, n);
            }
            // Elements without a case add nothing.
            return n;
        }

        /// <summary>
        /// Face letters are the same for both families; only shoulders, triggers and sticks change
        /// names. Elements not listed give an empty string.
        /// </summary>
        private static string LettreDeManette(UI2PadElement element, bool ps)
        {
            switch (element)
            {
                case UI2PadElement.A: return "A";
                case UI2PadElement.B: return "B";
                case UI2PadElement.X: return "X";
                case UI2PadElement.Y: return "Y";
                case UI2PadElement.LB: return ps ? "L1" : "LB";
                case UI2PadElement.RB: return ps ? "R1" : "RB";
                case UI2PadElement.LT: return ps ? "L2" : "LT";
                case UI2PadElement.RT: return ps ? "R2" : "RT";
                case UI2PadElement.StickGauche: return ps ? "L3" : "LS";
                case UI2PadElement.StickDroit: return ps ? "R3" : "RS";
            }
            return string.Empty;
        }

        /// <summary>
        /// Looks up the term through UI2Strings in the given language.
        /// </summary>
        private static string Mot(string terme, string langue)
        {
            return UI2Strings.Resolve(terme, langue, string.Empty);
        }

        /// <summary>
        /// When the arrays are full the piece is dropped and n is returned unchanged, so later
        /// calls in a chain also write nothing.
        /// </summary>
        private static int Poser(UI2PieceDAide piece, string mot,
            UI2PieceDAide[] pieces, string[] mots, int n)
        {
            if (n >= pieces.Length)
            {
                return n;
            }
            pieces[n] = piece;
            mots[n] = mot;
            return n + 1;
        }
    }
}
