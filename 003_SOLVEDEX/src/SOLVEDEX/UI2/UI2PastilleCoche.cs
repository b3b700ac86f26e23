using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
	/// <summary>
	/// La pastille qui porte la coche « c'est validé ».
	///
	/// ON PEINT LA COCHE, PAS LE FOND. Le fond garde le preset PastilleOr et
	/// son disque reste blanc : ce qui dit « choix engagé » c'est la coche,
	/// et elle seule.
	/// </summary>
	public static class UI2PastilleCoche
	{
		/// <summary>
		/// Remet le preset de la pastille, blanchit le disque et ses enfants,
		/// puis dessine la coche sur l'enfant nommé « Coche ».
		/// </summary>
		public static void Peindre(GameObject pastille)
		{
			if (pastille == null) return;
			UI2Surface racine = pastille.GetComponent<UI2Surface>();
			// The preset is set again only when it differs, so calling this on every refresh
			// leaves a correct badge untouched.
			if (racine != null && racine.preset != UI2Surface.Preset.PastilleOr)
				racine.PoserLePreset(UI2Surface.Preset.PastilleOr, true);

			Image disque = pastille.GetComponent<Image>();
			// Colours are written only when they differ, to avoid touching the graphic on each
			// call.
			if (disque != null && disque.color != Color.white) disque.color = Color.white;
			// Only direct children are visited; deeper descendants keep their colour.
			for (int i = 0; i < pastille.transform.childCount; i++)
			{
				Image img = pastille.transform.GetChild(i).GetComponent<Image>();
				if (img != null && img.color != UI2Clair.Blanc) img.color = UI2Clair.Blanc;
				// The check is drawn after the whitening on the same image, so the child named
				// Coche still gets its check mark.
				if (img != null && img.name == "Coche") UI2Badge.FaireUneCoche(img, UI2Badge.Coche);
			}
		}
	}
}
