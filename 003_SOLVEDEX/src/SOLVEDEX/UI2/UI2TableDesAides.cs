using System;
using System.Text;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une piece : la forme du bouton sur l'appareil courant, l'etiquette inscrite dessus
    /// et ce qui l'accompagne parfois (un petit dessin superpose, ou a la place).
    /// </summary>
    public readonly struct UI2PieceDAide
    {
        public UI2PieceDAide(UI2FormeDAide forme, string lettre, UI2SymboleDAide symbole, string icone)
        {
            Forme = forme;
            // Null text is stored as empty, so ordinal comparisons in MemeQue never meet null.
            Lettre = lettre ?? string.Empty;
            Symbole = symbole;
            Icone = icone ?? string.Empty;
        }

        public UI2FormeDAide Forme { get; }
        public string Lettre { get; }
        public UI2SymboleDAide Symbole { get; }
        /// <summary>Nom de l'icone. Vide hors <see cref="UI2SymboleDAide.Icone"/>.</summary>
        public string Icone { get; }

        public bool MemeQue(UI2PieceDAide autre)
        {
            return Forme == autre.Forme && Symbole == autre.Symbole
                && string.Equals(Lettre, autre.Lettre, StringComparison.Ordinal)
                && string.Equals(Icone, autre.Icone, StringComparison.Ordinal);
        }

        public override string ToString() { return Forme + "(" + Lettre + "|" + Symbole + "|" + Icone + ")"; }
    }

    /// <summary>
    /// Le resultat de la resolution : ce que l'aide affiche sur cet appareil.
    /// Deux actions d'une meme ligne se suivent, separees a Coupure.
    /// </summary>
    public readonly struct UI2AideResolue
    {
        public const int Maximum = 4;

        private readonly UI2PieceDAide p0;
        private readonly UI2PieceDAide p1;
        private readonly UI2PieceDAide p2;
        private readonly UI2PieceDAide p3;

        internal UI2AideResolue(UI2PieceDAide[] pieces, int nombre, int coupure, UI2Peripherique.Genre genre, UI2PadDisposition famille, string lecture)
        {
            Nombre = nombre;
            // Pieces past nombre are left as default, so only the first nombre entries of the
            // array are read. The array must hold at least min(nombre, 4) entries.
            p0 = nombre > 0 ? pieces[0] : default;
            p1 = nombre > 1 ? pieces[1] : default;
            p2 = nombre > 2 ? pieces[2] : default;
            p3 = nombre > 3 ? pieces[3] : default;
            Coupure = coupure;
            Genre = genre;
            Famille = famille;
            Lecture = lecture ?? string.Empty;
        }

        public int Nombre { get; }

        public UI2PieceDAide this[int i]
        {
            get
            {
                // Reads past Nombre throw, even below Maximum, so default slots are never shown.
                if (i < 0 || i >= Nombre) throw new ArgumentOutOfRangeException("i");
                switch (i)
                {
                    case 0: return p0;
                    case 1: return p1;
                    case 2: return p2;
                    default: return p3;
                }
            }
        }

        /// <summary>Premiere piece de la deuxieme action, sinon negatif.</summary>
        public int Coupure { get; }
        public UI2Peripherique.Genre Genre { get; }
        public UI2PadDisposition Famille { get; }
        public string Lecture { get; }

        public bool MemeQue(UI2AideResolue autre)
        {
            // Genre, family and reading are compared too, so a device change with identical pieces
            // still counts as different.
            if (Nombre != autre.Nombre || Coupure != autre.Coupure || Genre != autre.Genre || Famille != autre.Famille
                || !string.Equals(Lecture, autre.Lecture, StringComparison.Ordinal)) return false;
            for (var i = 0; i < Nombre; i++)
                if (!this[i].MemeQue(autre[i])) return false;
            return true;
        }

        public override string ToString()
        {
            var s = new StringBuilder();
            // The cut is marked with " / ". A negative cut never matches an index, so a single
            // action only has spaces.
            for (var i = 0; i < Nombre; i++) s.Append(i == Coupure ? " / " : i > 0 ? " " : string.Empty).Append(this[i]);
            return s.ToString();
        }
    }
}
