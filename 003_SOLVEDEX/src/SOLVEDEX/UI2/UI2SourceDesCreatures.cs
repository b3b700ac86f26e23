/*
 * Feeds a strip of creature cards from two lists joined in order: featured first, then the
 * category. Indices are shared by every member: the first nombreALaUne entries are featured and
 * the rest belong to the category, so SectionDe answers from the index alone. Painting flags come
 * from the IPage given at construction, and centring and validation of a card are passed to it by
 * identifier. Poser replaces the contents, and PoserLaTaille only changes the reported card size.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Les cartes de la grille des créatures : d'abord la section « À la une », puis la
    /// catégorie. Ce fichier dit quoi peindre dans chaque carte, à quelle section elle
    /// appartient, et relaie le centrage et la validation d'une carte à la page.
    /// </summary>
    public sealed class UI2SourceDesCreatures : UI2ISourceDeBande
    {
        /// <summary>
        /// Answers per-identifier questions for painting, and receives preview and choice.
        /// </summary>
        public interface IPage
        {
            bool EstLaCreatureDuJoueur(string identifiant);

            bool EstDesignee(string identifiant);

            string LibelleDeLaCategorie();

            void Previsualiser(string identifiant, bool parGeste);

            void Choisir(string identifiant, GameObject carte);
        }

        /// <summary>Les cartes « À la une » d'abord, la catégorie ensuite — l'ordre que
        /// <see cref="SectionDe"/> sait relire.</summary>
        public const int SectionALaUne = 0;
        public const int SectionDeLaCategorie = 1;

        private readonly IPage page;
        private readonly List<UI2Stubs.CreatureDuRoster> elements = new List<UI2Stubs.CreatureDuRoster>(256);
        /// <summary>
        /// Count of featured entries at the front of elements; it splits the two sections.
        /// </summary>
        private int nombreALaUne;
        private bool avecSections;
        private Vector2 taille;

        public UI2SourceDesCreatures(IPage page, Vector2 tailleDesCartes)
        {
            this.page = page;
            taille = tailleDesCartes;
        }

        /// <summary>À la une d'abord, puis la catégorie — dans cet ordre dans la bande.</summary>
        public void Poser(List<UI2Stubs.CreatureDuRoster> aLaUne,
                          List<UI2Stubs.CreatureDuRoster> categorie, bool sections)
        {
            elements.Clear();
            // Counted before joining: 3 featured and 10 category entries give featured indices 0
            // to 2 and category indices 3 to 12.
            nombreALaUne = aLaUne != null ? aLaUne.Count : 0;
            if (aLaUne != null)
            {
                elements.AddRange(aLaUne);
            }
            if (categorie != null)
            {
                elements.AddRange(categorie);
            }
            // When false, SectionDe returns -1 for every index.
            avecSections = sections;
        }

        public void PoserLaTaille(Vector2 tailleDesCartes)
        {
            taille = tailleDesCartes;
        }

        public UI2Stubs.CreatureDuRoster Element(int index)
        {
            // An out-of-range index gives the default value instead of throwing.
            return index >= 0 && index < elements.Count ? elements[index] : default(UI2Stubs.CreatureDuRoster);
        }

        public int IndexDe(string identifiant)
        {
            if (string.IsNullOrEmpty(identifiant))
            {
                return -1;
            }
            for (int i = 0; i < elements.Count; i++)
            {
                // Returns the first ordinal match, so an identifier present in both lists resolves
                // to its featured index. A null or empty identifier gives -1.
                if (string.Equals(elements[i].identifiant, identifiant, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return -1;
        }

        public int NombreALaUne
        {
            get { return nombreALaUne; }
        }

        public int NombreDeCartes
        {
            get { return elements.Count; }
        }

        public Vector2 TailleDesCartes
        {
            get { return taille; }
        }

        public void PeindreLaCarte(GameObject carte, int index)
        {
            // Does nothing for a null card, a bad index or a card without the portrait component.
            if (carte == null || index < 0 || index >= elements.Count)
            {
                return;
            }
            UI2CarteDeCreature portrait = carte.GetComponent<UI2CarteDeCreature>();
            if (portrait == null)
            {
                return;
            }
            UI2Stubs.CreatureDuRoster donnees = elements[index];
            // Without a page, both flags are painted false.
            portrait.Peindre(donnees,
                page != null && page.EstLaCreatureDuJoueur(donnees.identifiant),
                page != null && page.EstDesignee(donnees.identifiant));
        }

        public int SectionDe(int index)
        {
            if (!avecSections)
            {
                return -1;
            }
            // With 3 featured entries, index 2 is featured and index 3 belongs to the category.
            return index >= nombreALaUne ? SectionDeLaCategorie : SectionALaUne;
        }

        public string LibelleDeSection(int section, out Sprite glyphe)
        {
            glyphe = null;
            // Any section other than the featured one gets the category label from the page, or
            // empty without one. The glyph is always null.
            return section == SectionALaUne
                ? UI2Strings.Resolve("ui2_cre8_a_la_une", UI2Strings.CurrentLanguageCode(), "Featured")
                : page != null ? page.LibelleDeLaCategorie() : string.Empty;
        }

        public void CarteCentree(int index, bool parGeste)
        {
            if (page != null && index >= 0 && index < elements.Count)
            {
                // Only in-range indices reach the page, which receives the identifier and whether
                // a gesture caused the centring.
                page.Previsualiser(elements[index].identifiant, parGeste);
            }
        }

        public void CarteValidee(int index)
        {
            if (page != null && index >= 0 && index < elements.Count)
            {
                // Validation passes no card object, only the identifier.
                page.Choisir(elements[index].identifiant, null);
            }
        }
    }
}
