/*
 * Links an ordered array of UI selectables into an explicit up/down chain, keeping each one's
 * existing left and right targets, and can wrap the ends together.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CaldeVik.Common.Helpers {
	public static class NavigationHelper {
		///<summary> Set Vertical navigation for selectables parameter Selectables need to be at the requiered Y position </summary>
		public static void SetupVerticalNavigation( Selectable[] selectables, bool wrap ) {
			// With zero or one element nothing changes, as there is no neighbour to link.
			if (selectables.Length > 1) {
				Selectable selectable = selectables[0];
				Navigation	navigation	= new Navigation();
					{
						// With wrap, up from the first goes to the last; without it, up leads
						// nowhere.
						navigation.selectOnUp		= wrap ? selectables[selectables.Length - 1] : null;
						navigation.selectOnDown		= selectables[1];
						// Left and right are copied from the current navigation, so only vertical
						// links change.
						navigation.selectOnLeft		= selectables[0].navigation.selectOnLeft;
						navigation.selectOnRight	= selectables[0].navigation.selectOnRight;
						navigation.mode				= Navigation.Mode.Explicit;
					};
				selectable.navigation = navigation;

				// Middle elements link both neighbours; for [A,B] this loop runs zero times,
				// leaving A down to B and B up to A.
				for (int i = 1; i < selectables.Length - 1; i++) {
					selectable = selectables[i];
					navigation	= new Navigation();
						{
							navigation.selectOnUp		= selectables[i - 1];
							navigation.selectOnDown		= selectables[i + 1];
							navigation.selectOnLeft		= selectables[i].navigation.selectOnLeft;
							navigation.selectOnRight	= selectables[i].navigation.selectOnRight;
							navigation.mode				= Navigation.Mode.Explicit;
						};
					selectable.navigation = navigation;
				}

				selectable = selectables[selectables.Length - 1];
				navigation	= new Navigation();
					{
						navigation.selectOnUp		= selectables[selectables.Length - 2];
						navigation.selectOnDown		= wrap ? selectables[0] : null;
						navigation.selectOnLeft		= selectables[selectables.Length - 1].navigation.selectOnLeft;
						navigation.selectOnRight	= selectables[selectables.Length - 1].navigation.selectOnRight;
						navigation.mode				= Navigation.Mode.Explicit;
					};
				selectable.navigation = navigation;
			}
		}
	}
}
