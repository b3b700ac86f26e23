/*
 * Picks the frame sprite for the local profile or an inspected player: an installed provider
 * answers first, and the caller's default is used when no provider is installed or it returns
 * null. Test helpers clear the single static provider or install a stub that answers for one
 * account id only.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2CadreEquipe
    {
        public static IUI2CadreEquipeProvider? Fournisseur { get; private set; }

        public static void Installer(IUI2CadreEquipeProvider fournisseur) => Fournisseur = fournisseur;

        public static Sprite? PourLeProfil(Sprite? cadreParDefaut)
        {
            var cadre = Fournisseur?.CadreDuProfilLocal();
            // Unity's null check also treats a destroyed sprite as missing, so that case falls
            // back to the default too.
            return cadre != null ? cadre : cadreParDefaut;
        }

        public static Sprite? PourLeJoueurInspecte(string accountId, Sprite? cadreParDefaut)
        {
            // A null account id becomes the empty string before it reaches the provider.
            var cadre = Fournisseur?.CadreDuJoueurInspecte(accountId ?? string.Empty);
            return cadre != null ? cadre : cadreParDefaut;
        }

        public static void ResetForTests() => Fournisseur = null;

        public static void OverrideForTests(Sprite? cadreLocal, string compteInspecte, Sprite? cadreInspecte)
            => Installer(new FournisseurDeBanc(cadreLocal, compteInspecte, cadreInspecte));

        private sealed class FournisseurDeBanc : IUI2CadreEquipeProvider
        {
            private readonly Sprite? cadreLocal;
            private readonly string compteInspecte;
            private readonly Sprite? cadreInspecte;

            public string? DernierCompteInspecte { get; private set; }

            public FournisseurDeBanc(Sprite? cadreLocal, string compteInspecte, Sprite? cadreInspecte)
            {
                this.cadreLocal = cadreLocal;
                this.compteInspecte = compteInspecte ?? string.Empty;
                this.cadreInspecte = cadreInspecte;
            }

            public Sprite? CadreDuProfilLocal() => cadreLocal;

            public Sprite? CadreDuJoueurInspecte(string accountId)
            {
                DernierCompteInspecte = accountId;
                // The match is ordinal, so "Ab" misses "ab" and returns null, which makes the
                // caller show its default frame.
                return string.Equals(accountId, compteInspecte, StringComparison.Ordinal) ? cadreInspecte : null;
            }
        }
    }
}
