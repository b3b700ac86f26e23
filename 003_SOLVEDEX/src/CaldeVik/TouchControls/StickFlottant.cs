using UnityEngine;

namespace CaldeVik.TouchControls {
	/// <summary>
	/// La géométrie du stick flottant, en valeurs pures : où se met le centre
	/// du stick, et quelle valeur en sort.
	/// </summary>
	public static class StickFlottant {
		/// <summary>
		/// Où se met le centre : tant que le doigt reste dans sa course, il ne
		/// bouge pas ; au-delà, il suit juste assez pour ramener le doigt sur
		/// le bord de sa course.
		/// </summary>
		public static Vector2 Suivre(Vector2 centre, Vector2 doigt, float course) {
			Vector2 ecart = doigt - centre;
			float mag = ecart.magnitude;
			// A course of zero or less never moves the centre.
			if (course <= 0f || mag <= course) {
				return centre;
			}
			// The centre is pulled along the finger's line so the finger ends exactly one course
			// away. Example: centre (0,0), finger (10,0), course 6 gives (4,0).
			return doigt - ecart * (course / mag);
		}

		/// <summary>
		/// Le décalage du doigt ramené à la course, borné à 1.
		///
		/// Sous la zone morte c'est zéro : un doigt posé au repos sur le stick
		/// ne produit rien.
		/// </summary>
		public static Vector2 Valeur(Vector2 decalage, float course, float zoneMorte) {
			if (course <= 0f) {
				return Vector2.zero;
			}
			// The dead zone is compared on the normalised 0 to 1 scale, not in pixels.
			Vector2 valeur = Vector2.ClampMagnitude(decalage, course) / course;
			return valeur.magnitude < zoneMorte
				? Vector2.zero
				: valeur;
		}
	}
}
