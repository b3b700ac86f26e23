/*
 * Runs the unit-based opening of the collection screen as a sequence stepped one MoveNext call at
 * a time. First the grid is applied. Then a shuffle sequence advances one unit per step, the entry
 * is placed, and the rewards are applied. OuvertureParUnites is a hand-built enumerator: its etape
 * field records where the next MoveNext resumes. The shuffle enumerator it holds is disposed once
 * drained, on Dispose, or when a step throws. Every yielded value is true, so the caller only sets
 * the pace.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Profiling;

namespace SOLVEDEX.UI2
{
	public sealed partial class UI2CollectionScreen : UI2HubScreen, UI2ISourceDeBande
	{
		/// <summary>
		/// L'ouverture de la collection par unites : grille, melange, entree, puis recompenses.
		/// </summary>
		private IEnumerable<bool> AppliquerLaCollectionParUnites()
		{
			// The -2 state marks a sequence not yet enumerated, so the first GetEnumerator on the
			// creating thread reuses this object instead of allocating another.
			OuvertureParUnites enumerateur = new OuvertureParUnites(-2);
			enumerateur.collection = this;
			return enumerateur;
		}

		private sealed partial class OuvertureParUnites : IEnumerable<bool>, IEnumerable, IEnumerator<bool>, IEnumerator, IDisposable
		{
			// L'etape courante : -2 avant la premiere enumeration, -3 pendant le melange.
			private int etape;
			/// <summary>
			/// Value reported by Current; set to true before every yield, so it is false only
			/// before the first MoveNext.
			/// </summary>
			private bool courant;
			/// <summary>
			/// GetEnumerator reuses this instance only when called from the thread that created it.
			/// </summary>
			private readonly int filDeCreation;
			public UI2CollectionScreen collection;
			/// <summary>
			/// Open only between the grid step and the entry step; null before and after.
			/// </summary>
			private IEnumerator<bool> melange;

			[DebuggerHidden]
			public OuvertureParUnites(int etat)
			{
				etape = etat;
				filDeCreation = Environment.CurrentManagedThreadId;
			}

			[DebuggerHidden]
			void IDisposable.Dispose()
			{
				// Le melange encore ouvert est libere ; la sequence est close.
				int etat = etape;
				// States -3 and 1 are the only ones in which the shuffle enumerator is open and
				// must be closed.
				if (etat == -3 || etat == 1)
				{
					FermerLeMelange();
				}
				// Back at -2, any later MoveNext falls to the default branch and returns false.
				etape = -2;
			}

			bool IEnumerator.MoveNext()
			{
				// Set on every normal exit; if a step throws first, the finally block disposes the
				// sequence so the shuffle enumerator is not left open.
				bool termine = false;
				try
				{
					UI2CollectionScreen ecran = collection;
					// Trace with a shuffle that yields twice: calls return true, true (shuffle),
					// true (entry placed), true (rewards), then false, five calls in all.
					switch (etape)
					{
					case 0:
					{
						etape = -1;
						ProfilerMarker marqueurDeGrille = UI2MarqueursDOuverture.Grille;
						using (marqueurDeGrille.Auto())
						{
							ecran.ApplyGrille();
						}
						melange = ecran.AppliquerLeMelangeParUnites().GetEnumerator();
						etape = -3;
						break;
					}
					// Resuming after a shuffle yield; the break leads to the shared shuffle step
					// below.
					case 1:
						etape = -3;
						break;
					case 2:
					{
						etape = -1;
						ProfilerMarker marqueurDeRecompenses = UI2MarqueursDOuverture.Recompenses;
						using (marqueurDeRecompenses.Auto())
						{
							ecran.ApplyRecompenses();
						}
						courant = true;
						etape = 3;
						termine = true;
						return true;
					}
					case 3:
						etape = -1;
						termine = true;
						return false;
					default:
						termine = true;
						return false;
					}
					// Each shuffle step is timed under the grid marker too.
					ProfilerMarker marqueur = UI2MarqueursDOuverture.Grille;
					bool suivant;
					using (marqueur.Auto())
					{
						suivant = melange.MoveNext();
					}
					if (suivant)
					{
						courant = true;
						etape = 1;
						termine = true;
						return true;
					}
					// Shuffle exhausted: its enumerator is disposed and dropped, then the entry
					// placement counts as its own step.
					FermerLeMelange();
					melange = null;
					ecran.PoserLEntreeAjuster();
					courant = true;
					etape = 2;
					termine = true;
					return true;
				}
				finally
				{
					if (!termine)
					{
						((IDisposable)this).Dispose();
					}
				}
			}

			private void FermerLeMelange()
			{
				etape = -1;
				if (melange != null)
				{
					melange.Dispose();
				}
			}

			bool IEnumerator<bool>.Current
			{
				[DebuggerHidden]
				get
				{
					return courant;
				}
			}

			[DebuggerHidden]
			void IEnumerator.Reset()
			{
				throw new NotSupportedException();
			}

			object IEnumerator.Current
			{
				[DebuggerHidden]
				get
				{
					return courant;
				}
			}

			[DebuggerHidden]
			IEnumerator<bool> IEnumerable<bool>.GetEnumerator()
			{
				OuvertureParUnites enumerateur;
				// A second enumeration, or one from another thread, gets a fresh enumerator at
				// state 0 sharing the same screen.
				if (etape == -2 && filDeCreation == Environment.CurrentManagedThreadId)
				{
					etape = 0;
					enumerateur = this;
				}
				else
				{
					enumerateur = new OuvertureParUnites(0);
					enumerateur.collection = collection;
				}
				return enumerateur;
			}

			[DebuggerHidden]
			IEnumerator IEnumerable.GetEnumerator()
			{
				return ((IEnumerable<bool>)this).GetEnumerator();
			}
		}

		/// <summary>Sous-onglet du panneau collection plein ecran.</summary>
		public enum Groupe
		{
			Accessoires,
			EnPartie = 2
		}

		public enum EtatDuBouton
		{
			Aucun,
			Equiper,
			Equipe,
			Acheter,
			AObtenir,
			Placer,
			Indisponible
		}

		private enum EtatDesRecompenses
		{
			Grille,
			Chargement,
			Bientot,
			Erreur,
			SansSession
		}

		public enum GlypheDEtat
		{
			Chargement,
			Bientot,
			Panne,
			SansSession,
			Vide
		}

		private struct DemandeDEquipement
		{
			public bool accessoire;

			public bool retrait;

			public string creature;

			public string categorie;

			public string cle;

			public string kind;

			public string identite;

			public global::SOLVEDEX.UI2.UI2EditeurDeCarte.Entree entree;

			public bool ajusterEnsuite;

			public bool disqueSkin;

			public bool roue;

			public int emplacementDeRoue;
		}

		private struct EtatDeVitrine
		{
			public GlypheDEtat glyphe;

			public string titre;

			public string repliTitre;

			public string ligne;

			public string repliLigne;

			public bool reessayer;
		}

		public enum FiltreDuPanneau
		{
			Tous,
			Possedes,
			EnBoutique,
			CreesParToi
		}
	}
}
