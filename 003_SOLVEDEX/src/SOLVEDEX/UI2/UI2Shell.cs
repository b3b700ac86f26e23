/*
 * Declares UI2 shell contracts for framing a showcase, reading a banner lane, sliding between
 * pages and filling a card strip. It also holds sizing constants for a claim button and enums for
 * toast categories, density, plate families, banner formats, input-hint shapes and reward moments.
 * LireLaVoieDuBandeau returns its lane through out values alongside a bool.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public interface IUI2VitrineCadrable
    {
        void PoserLeCadrage(float facteur, Vector2 decalage);
    }

    public interface IUI2VoieDuBandeau
    {
        bool LireLaVoieDuBandeau(RectTransform hote, out float gauche, out float droite, out Rect rangee);
    }

    /// <summary>
    /// These are const floats, so each use is compiled into the caller as a literal, and a changed
    /// value reaches other assemblies only after they are rebuilt.
    /// </summary>
    public static class UI2BoutonClaim
    {
        public const float BordureDuCadre = 5.5f;
        public const float CocheCote = 26f;
        public const float MargeDeLaCoche = 12.5f;
        public const float VoieDeLaCoche = 44f;
        public const float CocheDecalageDroit = 31f;
    }

    public enum UI2CategorieDeToast
    {
        Geste = 0,
        Social = 1,
        Recompenses = 2,
        Retour = 3,
        Creations = 4,
        Systeme = 5,
    }

    public enum UI2Densite
    {
        Sobre = 0,
        Normal = 1,
        Riche = 2,
    }

    public enum UI2Famille
    {
        PlaqueDePrix = 0,
        Cartouche = 1,
        PlaqueOreilles = 2,
    }

    public enum UI2FormatDeBanniere
    {
        Carte = 0,
        Plaque = 1,
    }

    public enum UI2FormeDAide
    {
        Aucune = 0,
        Touche = 1,
        Souris = 2,
        Face = 3,
        Epaule = 4,
        Gachette = 5,
        Stick = 6,
        Croix = 7,
        BoutonDeVue = 8,
        BoutonDeMenu = 9,
        Toucher = 10,
    }

    public enum UI2GenreDeMoment
    {
        ObjetPorte = 0,
        ObjetDeCarte = 1,
        Effet = 2,
        Succes = 3,
        Pieces = 4,
    }

    public interface UI2IGlissementPropre
    {
        float AmplitudeDeGlissementPropre { get; }
        RectTransform PieceQuiGlisse { get; }
        float DureeDEntreePropre { get; }
    }

    /// <summary>
    /// Pages are addressed by int index like PageCourante; the ghost page is painted into and
    /// cleared from the same porteur transform, and CommettreLaPage takes the page index to settle
    /// on.
    /// </summary>
    public interface UI2IPagesGlissables
    {
        int PageCourante { get; }
        int NombreDePagesGlissables { get; }
        bool PeindreLaPageFantome(int page, RectTransform porteur);
        void ViderLaPageFantome(RectTransform porteur);
        void CommettreLaPage(int page);
    }

    /// <summary>
    /// Cards are addressed by int index; SectionDe maps an index to a section number, which
    /// LibelleDeSection turns into a label, with its glyph returned through out.
    /// </summary>
    public interface UI2ISourceDeBande
    {
        int NombreDeCartes { get; }
        Vector2 TailleDesCartes { get; }
        void PeindreLaCarte(GameObject carte, int index);
        int SectionDe(int index);
        string LibelleDeSection(int section, out Sprite glyphe);
        void CarteCentree(int index, bool parGeste);
        void CarteValidee(int index);
    }
}
