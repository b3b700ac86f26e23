/*
 * Declares the value kinds of a JSON-like tree, small records that pair a uint property or tag key
 * with a value, and a contract for content fingerprints and rest poses. The float arrays Valeur,
 * Scale and Offset carry no length rule of their own, so their size is set by whoever fills them.
 */
using System;

namespace SOLVEDEX.Assemblage.Fab2
{
    public enum FabJsonSorte
    {
        Nul = 0,
        Booleen = 1,
        Entier = 2,
        Flottant = 3,
        Chaine = 4,
        Tableau = 5,
        Objet = 6,
    }

    public struct FabPartie
    {
        public byte Role;
        public uint Noeud;
    }

    public struct FabPropriete4
    {
        public uint Prop;
        public float[] Valeur;
    }

    public struct FabProprieteFloat
    {
        public uint Prop;
        public float Valeur;
    }

    public struct FabProprieteInt
    {
        public uint Prop;
        public int Valeur;
    }

    public struct FabProprieteTexture
    {
        public uint Prop;
        public FabRef Ref;
        public float[] Scale;
        public float[] Offset;
    }

    public struct FabTagDeMateriau
    {
        public uint Tag;
        public uint Valeur;
    }

    public interface IFabEmpreintesDeContenu
    {
        /// <summary>
        /// cleDe is a delegate from object to string, so the caller decides how each referenced
        /// object is keyed while computing the fingerprint.
        /// </summary>
        string Empreinte(UnityEngine.Object objet, string cle, string typeCanonique, Func<UnityEngine.Object, string> cleDe);
        FabJsonValeur PoseDeRepos(Refonte.Hermes.HermesRuntimeDonorTemplate donneur, UnityEngine.Transform chassisVierge);
    }
}
