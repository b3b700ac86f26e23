using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using UnityEngine;

namespace SOLVEDEX.Assemblage.Fab2 {
/// <summary>
/// Un type connu du registre : son identifiant, son type d'execution et ses origines, profils et role.
/// </summary>
public sealed class FabTypeDuRegistre {
    public int Id;
    public Type Type;
    public bool Moteur;
    public string[] Origines, Profils;
    public bool Unique;
    public string Role, ModeDeChassis;
    /// <summary>
    /// Computed on each access; it throws if the runtime type name is not a valid identifier.
    /// </summary>
    public string Nom => FabNoms.Identifiant(Type);
    /// <summary>Vrai si le type n'est pas du moteur et que ses origines comptent "new".</summary>
    public bool ChargeComplete => !Moteur && Array.IndexOf(Origines, "new") >= 0;
    public string[] ChampsNommes;
    public string[] EtatLu = Array.Empty<string>();
}
}
