/*
 * Holds the plain state of an emote wheel, a merged-shape description used in UI drawing, and two
 * animation states for level counters and reward moments. EmplacementDeRoue keeps one wheel slot's
 * text and sprites beside a FormeDEmote value. EtatDeRoue tracks the wheel's phase, its timers,
 * the hovered and sent slots and its aim. FormeFusionnee is serialisable, so its settings are
 * saved in Unity assets rather than built in code.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public struct EmplacementDeRoue
    {
        public bool plein;
        public SOLVEDEX.Recompenses.FormeDEmote forme;
        public string texte;
        public Sprite image;
        public Sprite glyphe;
    }

    /// <summary>
    /// PhaseDeRoue puts Fermee at zero, so a default EtatDeRoue starts closed, with every timer,
    /// counter and flag at zero or false.
    /// </summary>
    public struct EtatDeRoue
    {
        public PhaseDeRoue phase;
        public float depuisOuverture;
        public float depuisPhase;
        public int survol;
        public int envoye;
        public bool viseeActive;
        public float angleDeVisee;
        public float attente;
        public int charges;
        public bool suspendue;
        public Vector2 cibleDEnvol;
        public int occultes;
    }

    public enum PhaseDeRoue
    {
        Fermee = 0,
        Ouverte = 1,
        Envoi = 2,
        Refus = 3,
        Fermeture = 4,
    }

    public enum SourceDeRoue
    {
        Aucune = 0,
        Clavier = 1,
        Manette = 2,
        Tactile = 3,
    }

    /// <summary>
    /// Unity saves these fields with the object that holds the struct, by field name, so renaming a
    /// field drops its saved value in existing assets unless the rename is mapped.
    /// </summary>
    [System.Serializable]
    public struct FormeFusionnee
    {
        [Tooltip("La boîte de la forme (elle suit la mise en page). Nulle : `centre` + `taille`, en px dans le repère de la surface (0 = son centre).")]
        public RectTransform source;
        public Vector2 centre;
        public Vector2 taille;
        [Tooltip("Rayon uniforme px (ignoré en pilule).")]
        public float rayon;
        [Tooltip("Pilule : rayon = demi-côté court (un disque si la boîte est carrée).")]
        public bool pilule;
        [Tooltip("Largeur du congé de fusion px (le k de smin).")]
        public float conge;
        public OperationDeFusion operation;
        [Tooltip("La forme prend la teinte secondaire du matériau (`_FusionCouleur`) — le cartouche plus blanc que son panneau.")]
        public bool teinteSecondaire;
        [Tooltip("Retrait px de chaque côté de la boîte (l'intérieur d'une carte à anneau : le badge épouse le bord INTÉRIEUR).")]
        public float retrait;
        [Tooltip("R2C — la forme creuse l'intérieur du liseré de l'hôte : le liseré s'y élargit en poche (congé = `conge`).")]
        public bool poche;
    }

    /// <summary>
    /// Aucune is zero, so a default FormeFusionnee applies no operation until one is set.
    /// </summary>
    public enum OperationDeFusion
    {
        Aucune = 0,
        Union = 1,
        Soustraction = 2,
        Intersection = 3,
    }

    public struct UI2CompteDeNiveau
    {
        public int pas;
        public float echelle;
        public float opacite;
        public float jauge;
        public float reflet;
    }

    public struct UI2EtatDuMoment
    {
        public UI2PhaseDuMoment phase;
        public float halo;
        public float haloEchelle;
        public bool objetSeul;
        public float objetEchelle;
        public bool creature;
        public float creatureEchelle;
        public float sujetOpacite;
        public float sujetEchelle;
        public float rayons;
        public float rayonsAngle;
        public float eclair;
        public float creux;
        public float camera;
        public float actions;
        public bool actionsArmees;
        public bool passer;
        public int coches;
        public bool revele;
    }
}
