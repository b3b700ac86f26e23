namespace CaldeVik.TouchControls {
	/// <summary>
	/// Décide si les contrôles tactiles se montrent : jamais avec une manette
	/// physique ni sans joueur local en partie ; en jeu ou en transition
	/// d'entrée, seulement si le menu est fermé ou s'il est le titre de manche.
	/// </summary>
	public static class VisibiliteTactile {
		public static bool DoitMontrer(
			bool manettePhysique,
			bool joueurLocalEnPartie,
			GameManager.GameState etat,
			bool menuOuvert,
			bool menuEstLeTitreDeManche) {
			if (manettePhysique || !joueurLocalEnPartie) {
				return false;
			}
			switch (etat) {
				case GameManager.GameState.Playing:
				case GameManager.GameState.TransitionIn:
					// The round-title menu is the only open menu that leaves the controls shown.
					// Every other state hides them.
					return !menuOuvert || menuEstLeTitreDeManche;
				default:
					return false;
			}
		}
	}
}
