/*
 * Declares the state types of CosmeticAttach, a hand-written step enumerator that reconciles one
 * generated piece with its slot, and a component that advances deferred work each frame. The
 * enumerator starts in state 0 and handles a wrong, failed or mismatched piece by delegating to
 * ReconcilierUnType. For a usable piece it clears any stale slot and publishes the piece key in
 * identitePourLaPose, then either equips boots at once or drives a glasses or hat step enumerator.
 * It yields true while that inner enumerator continues. The published key is cleared on completion
 * or disposal, and the slug is retained only after a successful pose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Refonte.Hermes;
using Unity.Profiling;
using UnityEngine;




public partial class CosmeticAttach : MonoBehaviour
{
#region chapitre AssignationLunettes
#region chapitre AnneauAuCorpsCalcul

private struct Crane
{
public Vector3 centre;
public Quaternion rotation;
public Vector3 rayons;
public Vector3 apex;
public bool valide;
}

#endregion
#region chapitre Perchoir
private enum TempsDeLaGarde
{
AxesQuiDescendentLAvant,
ToutSaufLOrientation,
Orientation
}
#endregion
#endregion
#region chapitre DecoupageDuPlacement
public enum EtatDuPlacementDecoupe
{
Pose,
EnCalcul,
Impossible
}

internal enum ReferenceDePose
{
Idle,
PoseSauvee
}

private struct RefusDecoupe
{
public GameObject porteur;
public string type;
public UnityEngine.Object source;
}
#endregion
#region chapitre ChemiseJetableDuChapeau
#region chapitre PositionDuCraneDuChapeau
public enum HatSeatSource
{
Aucune,
ContratV7,
Ellipsoide,
Forfait,
SurfacePorteuse,
Perchee
}

private struct TraceDeChapeau
{
public float releve;
public float assise;
public float rendu;
public HatSeatSource source;
public float profondeurApex;
public float correction;
public float reposeeAuSiege;
public float videDeGarde;
public float assiseDAujourdhui;
public float traverseeDAujourdhui;
public float decalage;
public float contact;
public bool avantMesure;
public float basAvant;
public float releveDeGarde;
public float ecartPermis;
public float ecartFinal;
public bool flotte;
public float pivotLateral;
public float borneDeCalotte;
public bool horsCalotte;
}

public struct RimSeatMeasure
{
public Vector3 skullCenter;
public Vector3 skullRadii;
public float rimBottomY;
public float rimRadius;
public float pieceHeight;
public float frontBottomY;
public float faceTopY;
public bool faceGuardMeasured;
}
#endregion
#region chapitre PoseDuChapeauChemisee
private struct MontageDuChapeau
{
public GameObject piece;
public CosmeticAnchors ancres;
public string identite;
public Vector3 position;
public Quaternion rotation;
public Vector3 echelle;
public Vector3 echelleDeBase;
}
#endregion
#region chapitre GaranceSurLeCoin
private sealed class ReconciliationPasAPas : IEnumerator<bool>, IEnumerator, IDisposable
{
/// <summary>
/// State codes: 0 not started, 1 suspended after a yield, -4 driving the inner step, -3 key
/// published with no live inner step, -1 finished.
/// </summary>
private int etat;
private bool courant;
public CosmeticPieceGabarit genere;
public string type;
public CosmeticAttach attache;
public CosmeticAnchors anchors;
public CosmeticAttach.TravailDePose travail;
private string clef;
private IEnumerator<bool> etape;
[DebuggerHidden]
public ReconciliationPasAPas( int etatInitial )
{ etat = etatInitial; }
[DebuggerHidden]
void IDisposable.Dispose()
{
int etatActuel = etat;
// Only states that hold something need cleanup: -4 and 1 still own the inner step, -3 only the
// published key; the finally clears the key even if step disposal throws.
if ( etatActuel == -4 || etatActuel == -3 || etatActuel == 1 )
{
try
{
if ( etatActuel == -4 || etatActuel == 1 ) LibererLEtape();
}
finally { LibererLIdentite(); }
}
}

bool IEnumerator.MoveNext()
{
bool termine = false;
try
{
bool resultat = Avancer();
termine = true;
return resultat;
}
finally
{
// If Avancer throws, disposing here still releases the inner step and clears identitePourLaPose.
if ( !termine ) ( this as IDisposable ).Dispose();
}
}

private bool Avancer()
{
CosmeticAttach proprietaire = attache;
switch ( etat )
{
case 0:
etat = -1;
// A null, failed or mismatched piece is reconciled with an empty key and the enumeration ends
// without yielding.
if ( genere == null || !genere.Ok || !string.Equals( genere.PieceType, type, StringComparison.Ordinal ) )
{
proprietaire.ReconcilierUnType( anchors, type, string.Empty, genere );
return false;
}
clef = ClefDePieceGeneree( genere );
// The slot already holds this exact key, so there is nothing to pose.
if ( proprietaire.SlotOccupe( type ) && string.Equals( proprietaire.SlugPose( type ), clef, StringComparison.Ordinal ) ) return false;
if ( proprietaire.SlotOccupe( type ) || proprietaire.SlugPose( type ).Length > 0 ) proprietaire.ViderLeSlot( type );
if ( anchors == null ) return false;
proprietaire.identitePourLaPose = clef;
// From here on the key is published, so state -3 makes disposal clear it.
etat = -3;
// Boots pose synchronously and only when both halves exist, so this path never yields.
if ( genere.PieceType == "boots" )
{
bool posee = false;
if ( genere.PieceGauche != null && genere.PieceDroite != null )
{
proprietaire.EquipBootPieces( anchors, genere.PieceGauche, genere.PieceDroite );
posee = true;
}
return Conclure( posee );
}
if ( genere.Piece == null ) return Conclure( false );
etape = ( genere.PieceType == "glasses" ) ? proprietaire.EquiperLesLunettesPasAPas( anchors, genere.Piece, travail, true ) : proprietaire.EquiperLeChapeauPasAPas( anchors, genere.Piece, true );
etat = -4;
break;
case 1:
etat = -4;
break;
default:
return false;
}

bool encore;
// Each inner MoveNext runs under the glasses or hat profiler marker, chosen by piece type.
using ( ( genere.PieceType == "glasses" ) ? MarqueurDesLunettes.Auto() : MarqueurDuChapeau.Auto() )
encore = etape.MoveNext();
if ( encore )
{
courant = true;
etat = 1;
return true;
}
LibererLEtape();
etape = null;
return Conclure( true );
}

private bool Conclure( bool posee )
{
LibererLIdentite();
// The slug is kept only if posing succeeded and the slot really ended up occupied; returning false
// ends the enumeration.
if ( posee && attache.SlotOccupe( type ) ) attache.RetenirLeSlug( type, clef );
return false;
}

private void LibererLIdentite()
{
etat = -1;
attache.identitePourLaPose = null;
}

private void LibererLEtape()
{
// Moving to -3 before disposing keeps a later Dispose from disposing the same step twice.
etat = -3;
etape.Dispose();
}

bool IEnumerator<bool>.Current
{
[DebuggerHidden]
get { return courant; }
}

[DebuggerHidden]
void IEnumerator.Reset()
{ throw new NotSupportedException(); }

object IEnumerator.Current
{
[DebuggerHidden]
get { return courant; }
}
}
#endregion
#region chapitre ChapeauEnChemise
private sealed partial class ChapeauPasAPas : IEnumerator<bool>, IEnumerator, IDisposable
{
bool IEnumerator<bool>.Current
{
[DebuggerHidden]
get { return courant; }
}

[DebuggerHidden]
void IEnumerator.Reset()
{ throw new NotSupportedException(); }

object IEnumerator.Current
{
[DebuggerHidden]
get { return courant; }
}
}
#endregion
#endregion
}

public sealed class CosmeticPoseDecoupeePompe : MonoBehaviour
{
private void LateUpdate()
{
// The three deferred queues advance in a fixed order, once per LateUpdate, under a single profiler
// marker.
using ( CosmeticAttach.MarqueurDeLaPompe.Auto() )
{
CosmeticAttach.AvancerLesRejeuxDifferes();
CosmeticAttach.AvancerLesPreparationsDuPerchoir();
CosmeticAttach.AvancerLesCalculsDecoupes();
}
}
}
