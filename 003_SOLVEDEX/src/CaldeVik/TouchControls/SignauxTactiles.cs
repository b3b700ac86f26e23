using UnityEngine;

namespace CaldeVik.TouchControls
{
    /// <summary>Ce que la surface tactile sait d'une frame : les gestes des doigts et les faits du joueur local.</summary>
    public struct SignauxTactiles
    {
        // --- les gestes ---
        public bool LancerTenu;
        public bool ViseeExplicite;
        public Vector2 ViseeDirection;
        public Vector2 PastilleLancer;
        public bool DashTenu;
        public bool MeleeTenu;
        public bool MeleeViseeExplicite;
        public Vector2 MeleeViseeDirection;
        public Vector2 PastilleMelee;
        public bool PauseTenue;
        public bool EmoteTenue;
        public bool EmoteVisible;
        public bool StickTenu;
        public Vector2 StickValeur;
        /// <summary>Arène de nuit : les boutons au repos sont plus présents.</summary>
        public bool Nuit;

        // --- le joueur local (voir SignauxDuJoueurTactile) ---
        public bool JoueurConnu;
        /// <summary>Charge du lancer, 0..1.</summary>
        public float Charge;
        public bool Vise;
        public int Disques;
        public float Rappel;
        public bool DashPret;
        /// <summary>Recharge de la mêlée qui reste, 0..1 (0 = prête).</summary>
        public float MeleeRestante;
        public float ChargeDebut;
        public float ChargeDuree;
    }
}
