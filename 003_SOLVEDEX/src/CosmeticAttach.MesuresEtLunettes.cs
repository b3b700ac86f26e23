/*
 * Measures how far a hat-like piece must move down onto a creature's head, and fits glasses and
 * monocles to the face. Each measure converts the piece's sampled lower-silhouette points into
 * offsets from the body renderer's origin, rotated into the body's frame. It then compares each
 * point's height with a head surface: an analytic skull ellipsoid, a carried headwear surface, a
 * perch surface, or a raw body height map. The methods reuse static scratch buffers and publish
 * results through static fields such as LastRimSeatMeasure and LastContactProbe, so calls must not
 * overlap and a result must be read before the next call overwrites it. Bent glasses arms are
 * cached per source mesh and angle pair.
 */
using System;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;

public partial class CosmeticAttach : MonoBehaviour
{
	/// <summary>
	/// Returns in sink the smallest vertical gap between the piece's silhouette points and the
	/// skull ellipsoid, clamped to the range 0 to hatFitRadius. contacts counts the points lying
	/// over the ellipsoid's footprint. Rim geometry is stored in LastRimSeatMeasure as a side
	/// effect.
	/// </summary>
	private static bool TryMeasureSkullContact(CosmeticAnchors anchors, GameObject inst, SkinnedMeshRenderer body, out float sink, out int contacts, out string verdict)
	{
		sink = 0f;
		contacts = 0;
		verdict = "crâne non mesurable";
		if (body == null)
		{
			return false;
		}
		// A radius at or below 1e-4 on any axis means the prefab carries no skull ellipsoid, so
		// nothing can be measured.
		Vector3 hatSkullRadii = anchors.hatSkullRadii;
		if (hatSkullRadii.x <= 1E-4f || hatSkullRadii.y <= 1E-4f || hatSkullRadii.z <= 1E-4f)
		{
			verdict = "ellipsoïde de crâne absent du prefab (antérieur au lot du 28/08)";
			return false;
		}
		// Working in the body's rotation frame makes y the creature's up axis even when the body
		// is tilted; the body's scale is not removed.
		Quaternion toBody = Quaternion.Inverse(body.transform.rotation);
		Vector3 bodyOrigin = body.transform.position;
		Vector3 apex = toBody * (anchors.hatTop.position - bodyOrigin);
		// The ellipsoid's center sits one vertical radius below the hat apex, so its top touches
		// the apex; for example, apex y 1.80 with radius y 0.12 gives a center y of 1.68.
		Vector3 skullCenter = new Vector3(apex.x, apex.y - hatSkullRadii.y, apex.z);
		// A positive headwear lift raises the ellipsoid by that amount, seating the piece on top
		// of what is already worn.
		if (anchors.hatHeadwearLift > 0f)
		{
			skullCenter.y += anchors.hatHeadwearLift;
		}
		float rawSink = float.MaxValue;
		float bottomY = float.MaxValue;
		float topY = float.MinValue;
		// The front direction is flattened onto the horizontal plane. If it is nearly vertical it
		// becomes zero, the front test below never passes, and frontBottomY stays at MaxValue.
		Vector3 front = toBody * ((anchors.faceFront != null) ? anchors.faceFront.forward : inst.transform.forward);
		front.y = 0f;
		front = ((front.sqrMagnitude > 1E-08f) ? front.normalized : Vector3.zero);
		float frontBottomY = float.MaxValue;
		List<Vector3> tamponDeLaSilhouette = CosmeticAttach.TamponDeLaSilhouette;
		Vector3 silhouetteAnchor;
		CosmeticPieceSamples.Source source;
		string reason;
		// Fills the shared silhouette buffer with points in the piece's local space and returns an
		// extra anchor point; on failure, reason is passed into the verdict.
		if (!CosmeticPieceSamples.TrySilhouetteBasse(inst, tamponDeLaSilhouette, out silhouetteAnchor, out source, out reason))
		{
			verdict = "géométrie de pièce indisponible (" + reason + ")";
			return false;
		}
		// The body-space buffer only ever grows and is reused across calls, so it may be longer
		// than the current point count.
		if (CosmeticAttach.TamponDuCorps.Length < tamponDeLaSilhouette.Count)
		{
			CosmeticAttach.TamponDuCorps = new Vector3[tamponDeLaSilhouette.Count];
		}
		Vector3[] tamponDuCorps = CosmeticAttach.TamponDuCorps;
		Matrix4x4 localToWorldMatrix = inst.transform.localToWorldMatrix;
		for (int i = 0; i < tamponDeLaSilhouette.Count; i++)
		{
			Vector3 point = toBody * ((localToWorldMatrix).MultiplyPoint3x4(tamponDeLaSilhouette[i]) - bodyOrigin);
			tamponDuCorps[i] = point;
			if (point.y < bottomY)
			{
				bottomY = point.y;
			}
			if (point.y > topY)
			{
				topY = point.y;
			}
			// A point counts as being in front when its horizontal offset from the apex has a
			// positive dot product with the front direction.
			if (point.y < frontBottomY && (point.x - apex.x) * front.x + (point.z - apex.z) * front.z > 0f)
			{
				frontBottomY = point.y;
			}
			float surfaceY;
			// Only points whose x,z fall inside the ellipsoid's footprint get a surface height.
			// rawSink keeps the smallest height above that surface, which is negative if some
			// point is already inside the skull.
			if (CreatureMeshImportRig.TrySkullSurfaceY(skullCenter, hatSkullRadii, point.x, point.z, out surfaceY))
			{
				contacts++;
				rawSink = Mathf.Min(rawSink, point.y - surfaceY);
			}
		}
		// The silhouette anchor can raise the measured top of the piece but never lowers its
		// bottom.
		Vector3 anchorPoint = toBody * ((localToWorldMatrix).MultiplyPoint3x4(silhouetteAnchor) - bodyOrigin);
		if (anchorPoint.y > topY)
		{
			topY = anchorPoint.y;
		}
		float pieceHeight = (topY > bottomY) ? (topY - bottomY) : 0f;
		// The rim band is the lowest tenth of the piece's height. For example, bottom 1.60 and
		// height 0.20 put the band's top at 1.62. rimRadius becomes the widest horizontal distance
		// from the apex among the points in that band.
		float rimBand = bottomY + 0.1f * pieceHeight;
		float rimRadius = 0f;
		for (int j = 0; j < tamponDeLaSilhouette.Count; j++)
		{
			Vector3 point = tamponDuCorps[j];
			if (!(point.y > rimBand))
			{
				float dx = point.x - apex.x;
				float dz = point.z - apex.z;
				float distance = Mathf.Sqrt(dx * dx + dz * dz);
				if (distance > rimRadius)
				{
					rimRadius = distance;
				}
			}
		}
		// Written before the contact check, so callers can read rim data even when the method then
		// reports that no point touched the skull.
		CosmeticAttach.LastRimSeatMeasure = new CosmeticAttach.RimSeatMeasure
		{
			skullCenter = skullCenter,
			skullRadii = hatSkullRadii,
			rimBottomY = bottomY,
			rimRadius = rimRadius,
			pieceHeight = pieceHeight,
			frontBottomY = ((frontBottomY < float.MaxValue) ? frontBottomY : bottomY),
			faceTopY = apex.y - anchors.faceTopBelowHatApex,
			faceGuardMeasured = (anchors.hatSeatVersion >= 1 && anchors.faceTopBelowHatApex > 1E-4f)
		};
		// The probe string is built only while a fit log is being collected.
		if (CosmeticAttach.HatFitLog != null)
		{
			CosmeticAttach.LastContactProbe = string.Concat(new string[]
			{
				"apex=(",
				apex.x.ToString("F4"),
				",",
				apex.y.ToString("F4"),
				",",
				apex.z.ToString("F4"),
				") rayons=(",
				hatSkullRadii.x.ToString("F4"),
				",",
				hatSkullRadii.y.ToString("F4"),
				",",
				hatSkullRadii.z.ToString("F4"),
				") basPiece=",
				bottomY.ToString("F4"),
				" sommetsÀL'APLOMB=",
				contacts.ToString(),
				" inclinaisonPièce=",
				Vector3.Angle(inst.transform.up, body.transform.up).ToString("F1"),
				"° (ancre ",
				Vector3.Angle(anchors.hatTop.up, body.transform.up).ToString("F1"),
				"°) brut=",
				(rawSink == float.MaxValue) ? "n/a" : rawSink.ToString("F4"),
				" hauteurPièce=",
				pieceHeight.ToString("F4"),
				" couronneR=",
				rimRadius.ToString("F4"),
				" basAvant=",
				CosmeticAttach.LastRimSeatMeasure.frontBottomY.ToString("F4"),
				" hautVisage=",
				CosmeticAttach.LastRimSeatMeasure.faceGuardMeasured ? CosmeticAttach.LastRimSeatMeasure.faceTopY.ToString("F4") : "NON MESURÉ",
				" régimeAssise=",
				anchors.hatSeatVersion.ToString(),
				" géométrie=",
				CosmeticPieceSamples.NomDeSource(source),
				" (",
				reason,
				")"
			});
		}
		if (contacts == 0)
		{
			verdict = "aucun sommet de la pièce à l'aplomb du crâne";
			return false;
		}
		verdict = "assise par contact sur l'ellipsoïde de crâne";
		// A negative raw sink, meaning the piece is already inside the skull, clamps to 0, and the
		// descent never exceeds hatFitRadius. For example, a raw sink of 0.30 with a radius of
		// 0.20 gives 0.20, and the verdict records the cap.
		sink = Mathf.Clamp(rawSink, 0f, anchors.hatFitRadius);
		if (rawSink > anchors.hatFitRadius)
		{
			verdict = verdict + " (descente BORNÉE à hatFitRadius : le contact demandait " + rawSink.ToString("F4") + " u)";
		}
		return true;
	}

	/// <summary>
	/// Measures in descente the signed move to the first contact with the carried headwear surface:
	/// positive moves the piece down, negative raises it. A positive abaissement samples the
	/// surface around an apex lowered by that amount, reads it as SommetFin, and then requires at
	/// least one crown point over the surface.
	/// </summary>
	private static bool TrySeatOnHeadwear(CosmeticAnchors anchors, GameObject inst, SkinnedMeshRenderer body, out float descente, out int contacts, out string verdict, float abaissement = 0f)
	{
		descente = 0f;
		contacts = 0;
		Quaternion toBody = Quaternion.Inverse(body.transform.rotation);
		Vector3 bodyOrigin = body.transform.position;
		Vector3 apex = toBody * (anchors.hatTop.position - bodyOrigin);
		CosmeticCoiffe.SurfacePorteuse surfacePorteuse = CosmeticAttach.LireLaSurfaceDuCorps(anchors, body, (abaissement > 0f) ? (apex - new Vector3(0f, abaissement, 0f)) : apex, (!(abaissement > 0f)) ? CosmeticPerchoirPrecuit.Nature.Coiffe : CosmeticPerchoirPrecuit.Nature.SommetFin);
		if (surfacePorteuse == null)
		{
			// When the surface is missing, perch baking is not permitted and the body mesh is
			// readable, the verdict comes from DemanderLePerchoir instead of the generic message.
			if (!CosmeticAttach.CuissonDuPerchoirPermise && body.sharedMesh != null && body.sharedMesh.isReadable && inst != null)
			{
				verdict = CosmeticAttach.DemanderLePerchoir(anchors, inst, body);
				return false;
			}
			verdict = "surface porteuse du couvre-chef non mesurable (corps absent ou non lisible)";
			return false;
		}
		List<Vector3> tamponDeLaSilhouette = CosmeticAttach.TamponDeLaSilhouette;
		Vector3 silhouetteAnchor;
		CosmeticPieceSamples.Source source;
		string reason;
		if (!CosmeticPieceSamples.TrySilhouetteBasse(inst, tamponDeLaSilhouette, out silhouetteAnchor, out source, out reason))
		{
			verdict = "géométrie de pièce indisponible (" + reason + ")";
			return false;
		}
		Vector3 front = toBody * ((anchors.faceFront != null) ? anchors.faceFront.forward : inst.transform.forward);
		front.y = 0f;
		front = ((front.sqrMagnitude > 1E-08f) ? front.normalized : Vector3.zero);
		Matrix4x4 localToWorldMatrix = inst.transform.localToWorldMatrix;
		// Pivot height of the instance in the body frame; sample points lying more than fitRadius
		// below it are left out of the contact search.
		float pivotY = (toBody * (inst.transform.position - bodyOrigin)).y;
		// The crown radius is the CrownFit fraction of hatFitRadius, and it serves both as the
		// depth cutoff below the pivot and as the horizontal reach of a crown contact around the
		// apex.
		float fitRadius = CosmeticHatCrown.CrownFit * anchors.hatFitRadius;
		float fitRadiusSq = fitRadius * fitRadius;
		int crownContacts = 0;
		float minGap = float.PositiveInfinity;
		float frontBottomY = float.PositiveInfinity;
		float bottomY = float.PositiveInfinity;
		for (int i = 0; i < tamponDeLaSilhouette.Count; i++)
		{
			Vector3 point = toBody * ((localToWorldMatrix).MultiplyPoint3x4(tamponDeLaSilhouette[i]) - bodyOrigin);
			// bottomY is taken over every point, including those later skipped for lying too deep.
			if (point.y < bottomY)
			{
				bottomY = point.y;
			}
			if (!(pivotY - point.y > fitRadius))
			{
				if (point.y < frontBottomY && (point.x - apex.x) * front.x + (point.z - apex.z) * front.z > 0f)
				{
					frontBottomY = point.y;
				}
				float surfaceY;
				if (surfacePorteuse.TryHauteur(point.x, point.z, out surfaceY))
				{
					contacts++;
					float dx = point.x - apex.x;
					float dz = point.z - apex.z;
					// Crown contacts are the surface hits lying within fitRadius horizontally of
					// the apex.
					if (dx * dx + dz * dz <= fitRadiusSq)
					{
						crownContacts++;
					}
					float gap = point.y - surfaceY;
					if (gap < minGap)
					{
						minGap = gap;
					}
				}
			}
		}
		// Only the lowered mode rejects a piece that has no crown point over the surface.
		if (abaissement > 0f && crownContacts == 0)
		{
			verdict = "aucun point de la calotte au-dessus du corps (pièce portée de côté)";
			return false;
		}
		// If the whole piece sits above its pivot by more than 2% of hatFitRadius (0.01 for a
		// radius of 0.5), the pivot itself is also tested against the surface, so the anchoring
		// point can still make contact.
		if (bottomY > pivotY + 0.02f * anchors.hatFitRadius)
		{
			Vector3 pivot = toBody * (inst.transform.position - bodyOrigin);
			float pivotSurfaceY;
			if (surfacePorteuse.TryHauteur(pivot.x, pivot.z, out pivotSurfaceY))
			{
				contacts++;
				float gap = pivot.y - pivotSurfaceY;
				if (gap < minGap)
				{
					minGap = gap;
				}
			}
		}
		// minGap stays infinite when nothing hit the surface, so both checks guard against a
		// result without contact.
		if (contacts == 0 || float.IsNaN(minGap) || float.IsInfinity(minGap))
		{
			verdict = "aucun point de la pièce à l'aplomb de la surface porteuse";
			return false;
		}
		descente = minGap;
		verdict = "assise sur la SURFACE PORTEUSE du couvre-chef (premier contact : " + ((minGap >= 0f) ? "descente " : "relevé ") + Mathf.Abs(minGap).ToString("F4") + " u)";
		// The face guard keeps the lowest front point above the face top. For example, front
		// bottom 1.70, apex 1.80 and face depth 0.15 give a face top of 1.65, so the descent is
		// capped at 0.05.
		if (anchors.hatSeatVersion >= 1 && anchors.faceTopBelowHatApex > 1E-4f && frontBottomY < float.PositiveInfinity)
		{
			float faceLimit = frontBottomY - (apex.y - anchors.faceTopBelowHatApex);
			if (descente > faceLimit)
			{
				verdict = verdict + " ⛔ GARDE DE VISAGE : descente ramenée de " + descente.ToString("F4") + " u à " + faceLimit.ToString("F4") + " u";
				descente = faceLimit;
			}
		}
		if (CosmeticAttach.HatFitLog != null)
		{
			CosmeticAttach.LastContactProbe = string.Concat(new string[]
			{
				"apex=(",
				apex.x.ToString("F4"),
				",",
				apex.y.ToString("F4"),
				",",
				apex.z.ToString("F4"),
				") surfaceALAxe=",
				surfacePorteuse.aLAxe.ToString("F4"),
				" u au-dessus de l'apex (gravé au repos ",
				anchors.hatHeadwearLift.ToString("F4"),
				") basPiece=",
				bottomY.ToString("F4"),
				" basAvant=",
				(frontBottomY < float.PositiveInfinity) ? frontBottomY.ToString("F4") : "n/a",
				" pointsSurLaSurface=",
				contacts.ToString(),
				"/",
				tamponDeLaSilhouette.Count.ToString(),
				" géométrie=",
				CosmeticPieceSamples.NomDeSource(source)
			});
		}
		return true;
	}

	/// <summary>
	/// Depth below the hat apex at which the perch surface is read, in units of hatFitRadius: one
	/// radius plus the crown fraction.
	/// </summary>
	public static float ProfondeurDuPerchoir
	{
		get
		{
			return 1f + CosmeticHatCrown.CrownFit;
		}
	}

	/// <summary>
	/// True only when the rim is at least as wide as the larger horizontal skull radius, and only
	/// with valid radii and a measured face guard. For example, a rim of 0.11 against radii x 0.10
	/// and z 0.09 gives a ratio of 1.1, so the result is true.
	/// </summary>
	public static bool CouronnePlusLargeQueLaTete(CosmeticAttach.RimSeatMeasure m)
	{
		float skullRadius = Mathf.Max(m.skullRadii.x, m.skullRadii.z);
		if (m.skullRadii.y <= 1E-4f || skullRadius <= 1E-4f || !m.faceGuardMeasured)
		{
			return false;
		}
		return m.rimRadius / skullRadius >= 1f;
	}

	/// <summary>
	/// A carrier is perchable only with a hat top, seat version 1 or later, a face depth, no
	/// headwear lift, no body-mesh seat flag, and all three skull radii present.
	/// </summary>
	public static bool PorteurPerchable(CosmeticAnchors a)
	{
		return !(a == null) && a.hatTop != null && a.hatSeatVersion >= 1 && a.faceTopBelowHatApex > 1E-4f && !(a.hatHeadwearLift > 0f) && !a.hatSeatOnBodyMesh && a.hatSkullRadii.x > 1E-4f && a.hatSkullRadii.y > 1E-4f && a.hatSkullRadii.z > 1E-4f;
	}

	/// <summary>
	/// A body surface is read when there is headwear lift, a body-mesh seat flag, or a perchable
	/// carrier.
	/// </summary>
	public static bool LitUneSurfaceDuCorps(CosmeticAnchors a)
	{
		return !(a == null) && a.hatTop != null && (a.hatHeadwearLift > 0f || a.hatSeatOnBodyMesh || CosmeticAttach.PorteurPerchable(a));
	}

	/// <summary>
	/// Overload that drops the thick-layer bound.
	/// </summary>
	public static bool TryAssisePerchee(CosmeticAnchors anchors, GameObject inst, SkinnedMeshRenderer body, out float descente, out int contacts, out string verdict)
	{
		float descenteEpaisse;
		return CosmeticAttach.TryAssisePerchee(anchors, inst, body, out descente, out descenteEpaisse, out contacts, out verdict);
	}

	/// <summary>
	/// Measures the move onto the perch surface read below the apex. descente is the smallest
	/// point-to-surface gap. descenteEpaisse is a bound taken from a histogram of how deep crown
	/// points sit under the raw surface; it stays infinite on every early failure.
	/// </summary>
	public static bool TryAssisePerchee(CosmeticAnchors anchors, GameObject inst, SkinnedMeshRenderer body, out float descente, out float descenteEpaisse, out int contacts, out string verdict)
	{
		descente = 0f;
		descenteEpaisse = float.PositiveInfinity;
		contacts = 0;
		float hatFitRadius = anchors.hatFitRadius;
		Quaternion toBody = Quaternion.Inverse(body.transform.rotation);
		Vector3 bodyOrigin = body.transform.position;
		Vector3 apex = toBody * (anchors.hatTop.position - bodyOrigin);
		// The perch apex lies ProfondeurDuPerchoir times hatFitRadius below the hat apex.
		Vector3 perchApex = CosmeticAttach.ApexDuPerchoir(anchors, body);
		bool cuissonDuPerchoirPermise = CosmeticAttach.CuissonDuPerchoirPermise;
		CosmeticCoiffe.SurfacePorteuse surfacePorteuse = CosmeticAttach.LireLaSurfaceDuCorps(anchors, body, perchApex, CosmeticPerchoirPrecuit.Nature.Perchoir);
		if (surfacePorteuse == null)
		{
			if (!cuissonDuPerchoirPermise && body.sharedMesh != null && body.sharedMesh.isReadable && inst != null)
			{
				verdict = CosmeticAttach.DemanderLePerchoir(anchors, inst, body);
				return false;
			}
			verdict = "surface du perchoir non mesurable (corps absent ou non lisible)";
			return false;
		}
		else
		{
			List<Vector3> tamponDeLaSilhouette = CosmeticAttach.TamponDeLaSilhouette;
			Vector3 silhouetteAnchor;
			CosmeticPieceSamples.Source source;
			string reason;
			if (!CosmeticPieceSamples.TrySilhouetteBasse(inst, tamponDeLaSilhouette, out silhouetteAnchor, out source, out reason))
			{
				verdict = "géométrie de pièce indisponible (" + reason + ")";
				return false;
			}
			Matrix4x4 localToWorldMatrix = inst.transform.localToWorldMatrix;
			Vector3 pivot = toBody * (inst.transform.position - bodyOrigin);
			float pivotY = pivot.y;
			float fitRadius = CosmeticHatCrown.CrownFit * hatFitRadius;
			float fitRadiusSq = fitRadius * fitRadius;
			// Rim points outside the crown count only where the raw surface rises no more than 5%
			// of hatFitRadius above the apex.
			float rimCeiling = apex.y + 0.05f * hatFitRadius;
			float minGap = float.PositiveInfinity;
			float bottomY = float.PositiveInfinity;
			int crownCount = 0;
			int rimCount = 0;
			int[] tamponDeLHistogramme = CosmeticAttach.HistogrammeDesTraversees;
			// The histogram buffer is shared and is cleared on each call before use.
			Array.Clear(tamponDeLHistogramme, 0, tamponDeLHistogramme.Length);
			// Bins are PasDeLHistogramme times hatFitRadius wide and start three radii below zero.
			// Each binned value is the raw surface height minus the point height, so a higher bin
			// means a deeper point.
			float step = CosmeticAttach.PasDeLHistogramme * hatFitRadius;
			float histogramStart = -3f * hatFitRadius;
			for (int i = 0; i < tamponDeLaSilhouette.Count; i++)
			{
				Vector3 point = toBody * ((localToWorldMatrix).MultiplyPoint3x4(tamponDeLaSilhouette[i]) - bodyOrigin);
				if (point.y < bottomY)
				{
					bottomY = point.y;
				}
				if (!(pivotY - point.y > fitRadius))
				{
					// The crown test here is centered on the pivot, whereas the headwear seat
					// centers it on the apex.
					float dx = point.x - pivot.x;
					float dz = point.z - pivot.z;
					float surfaceY;
					if (dx * dx + dz * dz <= fitRadiusSq)
					{
						float rawY;
						if (surfacePorteuse.TryHauteurBrute(point.x, point.z, out rawY))
						{
							crownCount++;
							// For example, with hatFitRadius 0.2 and a step of 0.01, a depth of
							// 0.035 gives (0.035 + 0.6) / 0.01 = 63.5, which falls in bin 63.
							// Values outside the range clamp into the first or last bin.
							int bin = Mathf.FloorToInt((rawY - point.y - histogramStart) / step);
							tamponDeLHistogramme[Mathf.Clamp(bin, 0, tamponDeLHistogramme.Length - 1)]++;
						}
						// Crown points feed the histogram through TryHauteurBrute but enter the
						// gap only through TryHauteur.
						if (!surfacePorteuse.TryHauteur(point.x, point.z, out surfaceY))
						{
							continue;
						}
					}
					else
					{
						// Outside the crown, the raw height is used and points under a surface
						// above the rim ceiling are skipped; the remaining points are counted as
						// rim contacts.
						if (!surfacePorteuse.TryHauteurBrute(point.x, point.z, out surfaceY) || surfaceY > rimCeiling)
						{
							continue;
						}
						rimCount++;
					}
					contacts++;
					if (point.y - surfaceY < minGap)
					{
						minGap = point.y - surfaceY;
					}
				}
			}
			// Unlike the headwear seat, a piece floating above its pivot is rejected here rather
			// than tested at the pivot.
			if (bottomY > pivotY + 0.02f * hatFitRadius)
			{
				verdict = "la pièce n'atteint pas son pivot (elle flotte par dessin)";
				return false;
			}
			if (crownCount == 0)
			{
				verdict = "aucun point de la calotte au-dessus du corps (pièce portée de côté)";
				return false;
			}
			if (contacts == 0 || float.IsInfinity(minGap) || float.IsNaN(minGap))
			{
				verdict = "aucun point de la pièce à l'aplomb du perchoir";
				return false;
			}
			descente = minGap;
			// Walks from the deepest bin downward until more than 5% of crown samples are
			// accumulated. With 100 samples the threshold is 5, so the sixth-deepest sample's bin
			// decides. Because the bins hold every crown sample and crownCount is positive here,
			// the loop always finds a bin.
			int threshold = Mathf.FloorToInt(0.05f * (float)crownCount);
			int cumulative = 0;
			for (int j = tamponDeLHistogramme.Length - 1; j >= 0; j--)
			{
				cumulative += tamponDeLHistogramme[j];
				if (cumulative > threshold)
				{
					float binTop = histogramStart + (float)(j + 1) * step;
					// The thick bound is 2% of hatFitRadius minus the upper edge of the chosen
					// bin's depth.
					descenteEpaisse = 0.02f * hatFitRadius - binTop;
					break;
				}
			}
			verdict = "premier contact avec le corps réel : " + ((minGap >= 0f) ? "descente " : "relevé ") + Mathf.Abs(minGap).ToString("F4") + " u (" + contacts.ToString() + " points, dont " + rimCount.ToString() + " par le bord ; borne de l'épais " + descenteEpaisse.ToString("F4") + " u)";
			return true;
		}
	}

	/// <summary>
	/// Combines the perch measures into a final descent. A descent deeper than the current one
	/// (aujourdhui) is cut back to the thick bound, but never above the current value, and snaps to
	/// it within BruitDeLaBorneEpaisse. For example, current 0.02, descent 0.10, thick 0.05 and
	/// ceiling 0.08 give min(0.05, 0.08) = 0.05 before the face cap.
	/// </summary>
	public static float BornerLAssisePerchee(float aujourdhui, float descente, float descenteEpaisse, float plafond, bool pieceLegacy, CosmeticAttach.RimSeatMeasure garde, out bool refusee, out float descenteBornee, out string note)
	{
		note = string.Empty;
		if (descente > aujourdhui && descenteEpaisse < descente)
		{
			float thick = Mathf.Max(aujourdhui, descenteEpaisse);
			if (thick - aujourdhui <= CosmeticAttach.BruitDeLaBorneEpaisse)
			{
				thick = aujourdhui;
			}
			note = " — descente arrêtée à l'épais : " + thick.ToString("F4") + " u au lieu de " + descente.ToString("F4") + " u";
			descente = thick;
		}
		descenteBornee = descente;
		// Legacy pieces are refused unless the bounded descent goes deeper than the current one,
		// and a refusal returns the current value unchanged.
		refusee = (pieceLegacy && !(descente > aujourdhui));
		if (refusee)
		{
			return aujourdhui;
		}
		string text;
		return CosmeticAttach.CapSinkAtFaceTop(garde, Mathf.Min(descente, plafond), out text);
	}

	internal static Vector3 ApexDuPerchoir(CosmeticAnchors anchors, SkinnedMeshRenderer body)
	{
		// The hat apex in the body frame, shifted down by the perch depth times hatFitRadius.
		return Quaternion.Inverse(body.transform.rotation) * (anchors.hatTop.position - body.transform.position) - new Vector3(0f, CosmeticAttach.ProfondeurDuPerchoir * anchors.hatFitRadius, 0f);
	}

	/// <summary>
	/// Reports in ecart the signed smallest gap between the piece and the raw body height map
	/// around the apex, with no clamping or face guard. At least one hit within the crown radius of
	/// the apex is required.
	/// </summary>
	public static bool TryEcartAuMaillage(CosmeticAnchors anchors, GameObject inst, SkinnedMeshRenderer body, out float ecart, out string verdict)
	{
		ecart = 0f;
		if (anchors == null || anchors.hatTop == null || inst == null || body == null)
		{
			verdict = "pièce, ancre ou corps absent";
			return false;
		}
		Quaternion toBody = Quaternion.Inverse(body.transform.rotation);
		Vector3 bodyOrigin = body.transform.position;
		Vector3 apex = toBody * (anchors.hatTop.position - bodyOrigin);
		float hatFitRadius = anchors.hatFitRadius;
		CosmeticCoiffe.CarteBrute carteBrute = CosmeticAttach.LireLaCarteDuCorps(anchors, body, apex);
		if (carteBrute == null)
		{
			if (!CosmeticAttach.CuissonDuPerchoirPermise && body.sharedMesh != null && body.sharedMesh.isReadable && inst != null)
			{
				verdict = CosmeticAttach.DemanderLePerchoir(anchors, inst, body);
				return false;
			}
			verdict = "maillage du corps non lisible";
			return false;
		}
		else
		{
			List<Vector3> tamponDeLaSilhouette = CosmeticAttach.TamponDeLaSilhouette;
			Vector3 silhouetteAnchor;
			CosmeticPieceSamples.Source source;
			string reason;
			if (!CosmeticPieceSamples.TrySilhouetteBasse(inst, tamponDeLaSilhouette, out silhouetteAnchor, out source, out reason))
			{
				verdict = "géométrie de pièce indisponible (" + reason + ")";
				return false;
			}
			Matrix4x4 localToWorldMatrix = inst.transform.localToWorldMatrix;
			float pivotY = (toBody * (inst.transform.position - bodyOrigin)).y;
			float crownRadius = CosmeticHatCrown.CrownFit * hatFitRadius;
			float crownRadiusSq = crownRadius * crownRadius;
			float minGap = float.PositiveInfinity;
			float bottomY = float.PositiveInfinity;
			int crownCount = 0;
			for (int i = 0; i < tamponDeLaSilhouette.Count; i++)
			{
				Vector3 point = toBody * ((localToWorldMatrix).MultiplyPoint3x4(tamponDeLaSilhouette[i]) - bodyOrigin);
				if (point.y < bottomY)
				{
					bottomY = point.y;
				}
				float surfaceY;
				if (carteBrute.TryHauteur(point.x, point.z, out surfaceY))
				{
					float dx = point.x - apex.x;
					float dz = point.z - apex.z;
					if (dx * dx + dz * dz <= crownRadiusSq)
					{
						crownCount++;
					}
					if (point.y - surfaceY < minGap)
					{
						minGap = point.y - surfaceY;
					}
				}
			}
			if (bottomY > pivotY + 0.02f * hatFitRadius)
			{
				verdict = "la pièce n'atteint pas son pivot (elle flotte par dessin)";
				return false;
			}
			if (crownCount == 0 || float.IsInfinity(minGap) || float.IsNaN(minGap))
			{
				verdict = "aucun point de la calotte au-dessus du corps (pièce portée de côté)";
				return false;
			}
			ecart = minGap;
			verdict = "écart au maillage " + minGap.ToString("F4") + " u (" + (minGap / Mathf.Max(0.0001f, hatFitRadius)).ToString("F3") + " × hatFitRadius), " + crownCount.ToString() + " points de calotte au-dessus du corps";
			return true;
		}
	}

	/// <summary>
	/// Appends two lines; the second repeats LastContactProbe, which keeps the value from an
	/// earlier measurement if the current path did not write it.
	/// </summary>
	private static void LogHatFit(GameObject inst, CosmeticAnchors anchors, float sink, int contacts, CosmeticAttach.HatSeatSource source, string verdict)
	{
		if (CosmeticAttach.HatFitLog == null)
		{
			return;
		}
		CosmeticAttach.HatFitLog.Add(string.Concat(new string[]
		{
			"- COSMETIC_HAT_SEAT source=",
			CosmeticAttach.NomDeSource(source),
			" porteur-v7=",
			anchors.headMeasuredFromContract ? "oui" : "non",
			" apexAncre=",
			anchors.hatTop.position.y.ToString("F4")
		}));
		CosmeticAttach.HatFitLog.Add(string.Concat(new string[]
		{
			"- Chapeau ",
			inst.name,
			" : enfoncement ",
			sink.ToString("F4"),
			" u (= ",
			(sink / Mathf.Max(0.0001f, anchors.hatFitRadius)).ToString("F3"),
			" × hatFitRadius ",
			anchors.hatFitRadius.ToString("F4"),
			" u), ",
			contacts.ToString(),
			" sommets de la pièce à l'aplomb du crâne — ",
			verdict,
			". [",
			CosmeticAttach.LastContactProbe ?? "aucune sonde",
			"]"
		}));
	}

	public void EquipGlasses(CosmeticAnchors anchors)
	{
		// Fits the static default glasses prefab.
		this.EquipGlassesPiece(anchors, CosmeticAttach.piecePrefabGlasses);
	}

	public void EquipGlassesPiece(CosmeticAnchors anchors, GameObject piecePrefab)
	{
		// The finally block disposes the profiler scope even if fitting throws, so the marker
		// sample always closes.
		ProfilerMarker.AutoScope autoScope = CosmeticAttach.MarqueurDesLunettes.Auto();
		try
		{
			this.EquipGlassesPieceMesure(anchors, piecePrefab);
		}
		finally
		{
			autoScope.Dispose();
		}
	}

	private void EquipGlassesPieceMesure(CosmeticAnchors anchors, GameObject piecePrefab)
	{
		CosmeticAttach.TravailDePose travailDePose = new CosmeticAttach.TravailDePose();
		// The stepwise glasses routine is drained to completion inline, using a fresh work state
		// each time.
		this.DrainerEnLigne(this.EquiperLesLunettesPasAPas(anchors, piecePrefab, travailDePose, false), travailDePose);
	}

	/// <summary>
	/// Only monocle pieces with a lens radius above 1e-4 are rescaled, uniformly, so that the ring
	/// spans MonocleLensFrac of fitRadius.
	/// </summary>
	private static void ApplyMonocleLensScale(GameObject inst, float fitRadius)
	{
		if (inst == null || fitRadius <= 1E-3f)
		{
			return;
		}
		CosmeticPieceInfo info = inst.GetComponent<CosmeticPieceInfo>();
		if (info == null || !info.IsMonocle || info.monocleLensRadius <= 1E-4f)
		{
			return;
		}
		inst.transform.localScale = Vector3.one * CosmeticAttach.MonocleLensScale(fitRadius, info.monocleLensRadius);
	}

	public static float MonocleLensScale(float fitRadius, float monocleLensRadius)
	{
		// The lens radius is floored at 1e-4 before dividing. For example, fitRadius 0.1 with a
		// lens radius of 0.05 gives twice MonocleLensFrac.
		return CosmeticAttach.MonocleLensFrac * fitRadius / Mathf.Max(0.0001f, monocleLensRadius);
	}

	/// <summary>
	/// Moves a monocle along the face's right axis so that its lens center sits MonocleEyeFrac
	/// times fitRadius toward the side named by lensSide, after subtracting the lens's own
	/// off-center position converted to world units.
	/// </summary>
	private static void ApplyMonocleEyeOffset(CosmeticAnchors anchors, GameObject inst, float fitRadius)
	{
		if (inst == null || anchors == null || anchors.faceFront == null)
		{
			return;
		}
		CosmeticPieceInfo info = inst.GetComponent<CosmeticPieceInfo>();
		if (info == null || !info.IsMonocle)
		{
			return;
		}
		float side = CosmeticPieceInfo.LensSideSign(info.lensSide);
		// Only the x component of the lossy scale is used to convert local lens units to world
		// units.
		float worldPerLocal = Mathf.Abs(inst.transform.lossyScale.x);
		float lensCenterWorld = info.lensCenterX * info.naturalRadius * worldPerLocal;
		float shift = side * CosmeticAttach.MonocleEyeFrac * fitRadius - lensCenterWorld;
		inst.transform.position += anchors.faceFront.right.normalized * shift;
		CosmeticAttach.LogMonocleOffset(inst, info, side, fitRadius, lensCenterWorld, shift);
	}

	/// <summary>
	/// The same lateral-shift formula as ApplyMonocleEyeOffset, computed from plain values without
	/// touching any object.
	/// </summary>
	public static float MonocleLateralShift(string lensSide, float fitRadius, float lensCenterX, float naturalRadius, float worldPerLocal)
	{
		return CosmeticPieceInfo.LensSideSign(lensSide) * CosmeticAttach.MonocleEyeFrac * fitRadius - lensCenterX * naturalRadius * worldPerLocal;
	}

	private static void LogMonocleOffset(GameObject inst, CosmeticPieceInfo info, float side, float fitRadius, float lensCenterWorld, float shift)
	{
		if (CosmeticAttach.GlassesFitLog == null)
		{
			return;
		}
		CosmeticAttach.GlassesFitLog.Add(string.Concat(new string[]
		{
			"- Monocle ",
			inst.name,
			" : lens_side=",
			info.lensSide,
			" (side ",
			side.ToString("F0"),
			"), MonocleEyeFrac=",
			CosmeticAttach.MonocleEyeFrac.ToString("F3"),
			" × fitRadius ",
			fitRadius.ToString("F4"),
			" u = ",
			(side * CosmeticAttach.MonocleEyeFrac * fitRadius).ToString("F4"),
			" u, correction du verre ",
			lensCenterWorld.ToString("F4"),
			" u (lens_center_x ",
			info.lensCenterX.ToString("F4"),
			" × rayon naturel ",
			info.naturalRadius.ToString("F4"),
			") — décalage latéral net ",
			shift.ToString("F4"),
			" u le long du +X de l'ancre (droite du PORTEUR) ; échelle monde ",
			Mathf.Abs(inst.transform.lossyScale.x).ToString("F4"),
			" (rayon d'anneau ",
			info.monocleLensRadius.ToString("F4"),
			" u). Le dégagement en profondeur est journalisé à part : il est désormais le chemin COMMUN de toutes les glasses (ligne « Dégagement »)."
		}));
	}

	/// <summary>
	/// Gives the instance its own copy of the mesh, owned by CosmeticRuntimeMeshOwner, and returns
	/// the copy's arrays. rootR and rootL are the mean distances from x = 0 of the right and left
	/// vertices whose z lies in [hingeDepth - 0.25 armLength, hingeDepth), or 0 when a side has
	/// none. For example, hingeDepth 0 and armLength 0.4 give a band from -0.1 to 0.
	/// </summary>
	private static void ClonerPourLePli(GameObject inst, MeshFilter mf, CosmeticPieceInfo info, out Mesh clone, out Vector3[] verts, out Vector3[] norms, out bool hasNormals, out float rootR, out float rootL)
	{
		clone = UnityEngine.Object.Instantiate<Mesh>(mf.sharedMesh);
		clone.name = mf.sharedMesh.name + "_bent";
		mf.sharedMesh = clone;
		inst.AddComponent<CosmeticRuntimeMeshOwner>().owned = clone;
		verts = clone.vertices;
		norms = clone.normals;
		// Normals are bent only when there is one per vertex.
		hasNormals = (norms != null && norms.Length == verts.Length);
		float hingeDepth = info.hingeDepth;
		float armLength = info.armLength;
		float rootBand = 0.25f * armLength;
		float sumLeft = 0f;
		float sumRight = 0f;
		int countLeft = 0;
		int countRight = 0;
		for (int i = 0; i < verts.Length; i++)
		{
			float z = verts[i].z;
			if (!(z >= hingeDepth) && !(z < hingeDepth - rootBand))
			{
				if (verts[i].x >= 0f)
				{
					sumRight += verts[i].x;
					countRight++;
				}
				else
				{
					sumLeft += -verts[i].x;
					countLeft++;
				}
			}
		}
		rootR = ((countRight > 0) ? (sumRight / (float)countRight) : 0f);
		rootL = ((countLeft > 0) ? (sumLeft / (float)countLeft) : 0f);
	}

	/// <summary>
	/// Bends the vertex arrays first, then writes them back into the cloned mesh.
	/// </summary>
	private static void PlierLesBranches(Mesh clone, Vector3[] verts, Vector3[] norms, bool hasNormals, float hingeZ, float armLen, float rootR, float rootL, float thetaR, float thetaL)
	{
		CosmeticAttach.PlierLesSommets(verts, norms, hasNormals, hingeZ, armLen, rootR, rootL, thetaR, thetaL);
		CosmeticAttach.EcrireLePli(clone, verts, norms, hasNormals);
	}

	/// <summary>
	/// Re-applies arm bend angles to an instance. On a cache hit, or when both angles are zero, the
	/// mesh is plainly copied and the cached vertices, normals and bounds are applied on a hit.
	/// Otherwise the bend is computed and stored in the cache.
	/// </summary>
	private static void RejouerLePli(GameObject inst, float thetaR, float thetaL)
	{
		CosmeticPieceInfo info = inst.GetComponent<CosmeticPieceInfo>();
		MeshFilter meshFilter = inst.GetComponentInChildren<MeshFilter>();
		if (info == null || meshFilter == null || meshFilter.sharedMesh == null)
		{
			return;
		}
		Mesh sharedMesh = meshFilter.sharedMesh;
		// The cache key is the source mesh's id, taken before the mesh filter is switched to a
		// clone.
		int instanceID = sharedMesh.GetInstanceID();
		CosmeticAttach.PliEnCache pliEnCache = (thetaR > 0f || thetaL > 0f) ? CosmeticAttach.TrouverLePli(instanceID, sharedMesh.vertexCount, thetaR, thetaL) : null;
		Mesh clone;
		Vector3[] verts;
		bool hasNormals;
		float rootR;
		float rootL;
		Vector3[] normales;
		// Zero angles still get a fresh owned copy, so the instance never keeps the source mesh.
		if (pliEnCache != null || (thetaR <= 0f && thetaL <= 0f))
		{
			Mesh copy = UnityEngine.Object.Instantiate<Mesh>(sharedMesh);
			copy.name = sharedMesh.name + "_bent";
			meshFilter.sharedMesh = copy;
			inst.AddComponent<CosmeticRuntimeMeshOwner>().owned = copy;
			if (pliEnCache != null)
			{
				copy.SetVertices(pliEnCache.sommets);
				if (pliEnCache.normales != null)
				{
					copy.SetNormals(pliEnCache.normales);
				}
				copy.bounds = pliEnCache.bornes;
			}
			return;
		}
		CosmeticAttach.ClonerPourLePli(inst, meshFilter, info, out clone, out verts, out normales, out hasNormals, out rootR, out rootL);
		CosmeticAttach.PlierLesBranches(clone, verts, normales, hasNormals, info.hingeDepth, info.armLength, rootR, rootL, thetaR, thetaL);
		CosmeticAttach.RangerLePli(instanceID, clone, verts, hasNormals ? normales : null, thetaR, thetaL);
	}

	/// <summary>
	/// Searches the cache linearly by source id, vertex count and the exact bit patterns of both
	/// angles, so there is no tolerance and 0 and -0 are distinct keys. A hit is moved to the front
	/// of the list.
	/// </summary>
	private static CosmeticAttach.PliEnCache TrouverLePli(int source, int nombre, float thetaR, float thetaL)
	{
		int bitsR = BitConverter.SingleToInt32Bits(thetaR);
		int bitsL = BitConverter.SingleToInt32Bits(thetaL);
		for (int i = 0; i < CosmeticAttach.plisEnCache.Count; i++)
		{
			CosmeticAttach.PliEnCache entry = CosmeticAttach.plisEnCache[i];
			if (entry.source == source && entry.nombre == nombre && entry.thetaR == bitsR && entry.thetaL == bitsL)
			{
				if (i > 0)
				{
					CosmeticAttach.plisEnCache.RemoveAt(i);
					CosmeticAttach.plisEnCache.Insert(0, entry);
				}
				return entry;
			}
		}
		return null;
	}
}
