using System;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une teinte de <b>rôle</b> adossée à un jeton : le RÔLE est un nom lisible (<c>"Primary"</c>, <c>"Danger"</c>…), le jeton désigne la teinte.
    /// </summary>
    [Serializable]
    public struct UI2TeinteDeRole
    {
        /// <summary>Le nom LISIBLE du rôle (forme <c>Enum.ToString()</c> de <see cref="UI2Role"/>).</summary>
        public string role;

        /// <summary>Le jeton de teinte.</summary>
        public string jeton;

        public UI2TeinteDeRole(UI2Role role, string jeton)
        {
            // The role is kept as its member name rather than its number, so renaming a UI2Role
            // member changes the stored text.
            this.role = role.ToString();
            this.jeton = jeton;
        }
    }
}
