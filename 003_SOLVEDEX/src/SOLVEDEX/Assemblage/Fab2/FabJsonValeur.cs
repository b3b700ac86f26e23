using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SOLVEDEX.Assemblage.Fab2
{
    /// <summary>
    /// Une valeur JSON. Les entiers restent exacts (BigInteger), les flottants sont à part ;
    /// un objet garde l'ordre de ses clés (le texte lu, ou l'ordre de pose).
    /// </summary>
    public sealed class FabJsonValeur
    {
        public readonly FabJsonSorte Sorte;
        private readonly bool booleen;
        private readonly BigInteger entier;
        private readonly double flottant;
        private readonly string chaine;
        private readonly List<FabJsonValeur> elements;
        private readonly List<KeyValuePair<string, FabJsonValeur>> paires;
        private readonly Dictionary<string, int> index;

        internal FabJsonValeur(FabJsonSorte sorte, bool booleen = false, BigInteger entier = default(BigInteger), double flottant = 0, string chaine = null)
        {
            Sorte = sorte;
            this.booleen = booleen;
            this.entier = entier;
            this.flottant = flottant;
            this.chaine = chaine;
            if (sorte == FabJsonSorte.Tableau) elements = new List<FabJsonValeur>();
            if (sorte == FabJsonSorte.Objet)
            {
                paires = new List<KeyValuePair<string, FabJsonValeur>>();
                index = new Dictionary<string, int>(StringComparer.Ordinal);
            }
        }

        public bool EstNul { get { return Sorte == FabJsonSorte.Nul; } }
        public bool EstObjet { get { return Sorte == FabJsonSorte.Objet; } }
        public bool EstTableau { get { return Sorte == FabJsonSorte.Tableau; } }

        public bool Vrai { get { Exiger(FabJsonSorte.Booleen); return booleen; } }
        public BigInteger Entier { get { Exiger(FabJsonSorte.Entier); return entier; } }
        /// <summary>L'entier en 64 bits ; hors borne : OverflowException.</summary>
        public long EntierLong { get { Exiger(FabJsonSorte.Entier); return (long)entier; } }
        public double Double
        {
            get
            {
                if (Sorte == FabJsonSorte.Entier) return FabJson.EntierVersDouble(entier);
                Exiger(FabJsonSorte.Flottant);
                return flottant;
            }
        }
        public string Chaine { get { Exiger(FabJsonSorte.Chaine); return chaine; } }

        /// <summary>Nombre d'éléments d'un tableau ou de paires d'un objet.</summary>
        public int Count
        {
            get
            {
                if (Sorte == FabJsonSorte.Tableau) return elements.Count;
                Exiger(FabJsonSorte.Objet);
                return paires.Count;
            }
        }

        public IReadOnlyList<FabJsonValeur> Elements { get { Exiger(FabJsonSorte.Tableau); return elements; } }
        public IEnumerable<KeyValuePair<string, FabJsonValeur>> Paires { get { Exiger(FabJsonSorte.Objet); return paires; } }

        public FabJsonValeur this[int i] { get { Exiger(FabJsonSorte.Tableau); return elements[i]; } }

        public FabJsonValeur this[string cle]
        {
            get
            {
                FabJsonValeur v;
                if (!Essayer(cle, out v)) throw new KeyNotFoundException(cle);
                return v;
            }
        }

        public bool Contient(string cle)
        {
            Exiger(FabJsonSorte.Objet);
            return index.ContainsKey(cle);
        }

        public bool Essayer(string cle, out FabJsonValeur valeur)
        {
            Exiger(FabJsonSorte.Objet);
            int i;
            if (index.TryGetValue(cle, out i)) { valeur = paires[i].Value; return true; }
            valeur = null;
            return false;
        }

        /// <summary>Pose (ou remplace) une clé ; rend l'objet pour enchaîner.</summary>
        public FabJsonValeur Poser(string cle, FabJsonValeur valeur)
        {
            Exiger(FabJsonSorte.Objet);
            if (cle == null) throw new ArgumentNullException("cle");
            if (valeur == null) throw new ArgumentNullException("valeur");
            int i;
            if (index.TryGetValue(cle, out i)) paires[i] = new KeyValuePair<string, FabJsonValeur>(cle, valeur);
            else
            {
                index[cle] = paires.Count;
                paires.Add(new KeyValuePair<string, FabJsonValeur>(cle, valeur));
            }
            return this;
        }

        /// <summary>Ajoute un élément ; rend le tableau pour enchaîner.</summary>
        public FabJsonValeur Ajouter(FabJsonValeur valeur)
        {
            Exiger(FabJsonSorte.Tableau);
            if (valeur == null) throw new ArgumentNullException("valeur");
            elements.Add(valeur);
            return this;
        }

        internal bool PoserSiNouvelle(string cle, FabJsonValeur valeur)
        {
            if (index.ContainsKey(cle)) return false;
            Poser(cle, valeur);
            return true;
        }

        private void Exiger(FabJsonSorte attendue)
        {
            if (Sorte != attendue) throw new InvalidOperationException("json : " + attendue + " attendu, " + Sorte + " lu");
        }

        /// <summary>Le texte JSON compact, dans l'ordre des clés (pas le CJ1).</summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            Ecrire(sb);
            return sb.ToString();
        }

        private void Ecrire(StringBuilder sb)
        {
            switch (Sorte)
            {
                case FabJsonSorte.Nul: sb.Append("null"); break;
                case FabJsonSorte.Booleen: sb.Append(booleen ? "true" : "false"); break;
                case FabJsonSorte.Entier: sb.Append(entier.ToString(CultureInfo.InvariantCulture)); break;
                case FabJsonSorte.Flottant: sb.Append(flottant.ToString("R", CultureInfo.InvariantCulture)); break;
                case FabJsonSorte.Chaine: FabCj1.Chaine(sb, chaine); break;
                case FabJsonSorte.Tableau:
                    sb.Append('[');
                    for (int i = 0; i < elements.Count; i++) { if (i > 0) sb.Append(','); elements[i].Ecrire(sb); }
                    sb.Append(']');
                    break;
                case FabJsonSorte.Objet:
                    sb.Append('{');
                    for (int i = 0; i < paires.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        FabCj1.Chaine(sb, paires[i].Key);
                        sb.Append(':');
                        paires[i].Value.Ecrire(sb);
                    }
                    sb.Append('}');
                    break;
            }
        }
    }
}
