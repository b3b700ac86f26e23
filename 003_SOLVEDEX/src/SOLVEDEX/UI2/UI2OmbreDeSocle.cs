/*
 * Draws a character's cast shadow as a UI quad laid over the pedestal ellipse, using a texture
 * produced by UI2OmbrePortee. Assurer finds or creates the child object on a pedestal Image.
 * PoserLOmbre maps a contact point into a world frame on that ellipse, gathers the occluding
 * renderers and renders a new capture when the model or radius changed, or when the input
 * fingerprint differs from the last valid one. When nothing moved, captures while playing are
 * limited to one per frame across all instances and spaced at least 1/120 s apart. OnPopulateMesh
 * builds the margin-scaled quad, and disabling or destroying the component releases the capture.
 */
namespace SOLVEDEX.UI2 {
  using System.Collections.Generic;
  using UnityEngine;
  using UnityEngine.UI;

  // Ombre réelle sous le personnage, posée sur l'ellipse du socle et portée
  // par la lumière d'acte (UI2EclairageDeVitrine).
  [ExecuteAlways]
  [RequireComponent(typeof(CanvasRenderer))]
  public sealed class UI2OmbreDeSocle : MaskableGraphic {
    public const string NomDuMateriau = "UI2OmbreDeSocle";
    public const string NomDeLObjet = "OmbreDuSocle";

    /// <summary>
    /// Budget shared by all instances: capturesDeLImage counts captures made in frame
    /// imageDuBudget, and -1 means no frame has been counted yet.
    /// </summary>
    const int CapturesParImage = 1;
    static int capturesDeLImage;
    static int imageDuBudget = -1;

    UI2OmbrePortee portee;
    float prochaineCapture;
    float dernierRayon;
    Transform dernierModele;
    bool texturePosee;
    Texture derniereTexture;
    readonly List<Renderer> occultants = new List<Renderer>(16);

    // Une nouvelle capture n'est demandée que si l'empreinte des entrées
    // change ou si aucune capture valide n'est encore disponible.
    ulong derniereEmpreinte;
    bool empreinteValide;
    /// <summary>
    /// Counts the Rendre calls made by this instance.
    /// </summary>
    public int NombreDeCaptures {
      get; private set;
    }

    /// <summary>Force la prochaine pose à refaire la capture.</summary>
    public void OublierLaCapture() {
      empreinteValide = false;
    }
    public UI2OmbrePortee Portee {
      get { return this.portee; }
    }

    // ------------------------------------------------------------ usine ---
    public static UI2OmbreDeSocle Assurer(Image socle) {
      if (socle == null) return null;
      // Reuses an existing child of that name that carries this component; otherwise it creates
      // one stretched over the pedestal, on its layer, not saved with the scene, and ignored by
      // raycasts.
      Transform existant = socle.transform.Find(NomDeLObjet);
      UI2OmbreDeSocle ombre;
      if (existant != null && existant.TryGetComponent(out ombre)) {
        return ombre;
      }

      var hote = new GameObject(NomDeLObjet, typeof(RectTransform),
          typeof(CanvasRenderer), typeof(UI2OmbreDeSocle)) {
        layer = socle.gameObject.layer,
        hideFlags = HideFlags.DontSave,
      };
      var rt = (RectTransform)hote.transform;
      rt.SetParent(socle.transform, false);
      rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
      rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
      ombre = hote.GetComponent<UI2OmbreDeSocle>();
      ombre.raycastTarget = false;
      ombre.color = UI2Clair.Scene3D.OmbreTeinte;
      Material mat = UI2Surface.MateriauPartage(NomDuMateriau);
      if (mat != null) {
        ombre.material = mat;
      }
      return ombre;
    }

    public override Texture mainTexture {
      get {
        // Falls back to the black texture until a capture is ready.
        if (this.portee != null && this.portee.Prete
            && this.portee.Texture != null) {
          return this.portee.Texture;
        }
        // Pas d'ombre encore cuite : texture noire.
        return Texture2D.blackTexture;
      }
    }

    // ------------------------------------------------------------- pose ---
    public void PoserLOmbre(Transform modele, RectTransform boite, Vector3 contact) {
      if (modele == null || boite == null) return;
      Rect bootRect = GetPixelAdjustedRect();
      // Ellipse half-axes in local pixels; below half a pixel nothing is posed.
      float rx = UI2Clair.Scene3D.PlateauDemiAxe.x * bootRect.width;
      float rz = UI2Clair.Scene3D.PlateauDemiAxe.y * bootRect.height;
      if (rx <= 0.5f || rz <= 0.5f) return;

      // Repère monde de l'ellipse du socle : X ← droite du champ,
      // normale ← haut du champ, Z ← avant du champ.
      Vector2 centre = new Vector2(
          bootRect.xMin + UI2Clair.Scene3D.PlateauCentre.x * bootRect.width,
          bootRect.yMin + UI2Clair.Scene3D.PlateauCentre.y * bootRect.height);
      RectTransform rt = rectTransform;
      Vector3 monde = boite.TransformPoint(contact);
      Vector3 local = rt.InverseTransformPoint(monde);
      // u and w are the contact's normalised offsets from the ellipse centre; a contact 50 px
      // right of centre with rx 100 gives u 0.5.
      float u = (local.x - centre.x) / rx;
      float w = (local.y - centre.y) / rz;

      Vector3 ex = rt.TransformDirection(Vector3.right).normalized;
      Vector3 ey = rt.TransformDirection(Vector3.up).normalized;
      Vector3 ez = rt.TransformDirection(Vector3.forward).normalized;

      // Rayon monde : demi-axe X du champ à l'échelle composée du canvas.
      float rayonMonde = rx * rt.lossyScale.x;
      const float marge = 1.05f;
      // The origin moves from the contact back to the ellipse centre in world space, and both
      // half-extents use the X radius with a 5% margin.
      UI2OmbrePortee.Repere repere = new UI2OmbrePortee.Repere {
        origine = monde - ex * (u * rayonMonde) - ez * (w * rayonMonde),
        axeX = ex,
        axeZ = ez,
        normale = ey,
        demiX = marge * rayonMonde,
        demiZ = marge * rayonMonde,
        cible = monde,
        recaler = true,
      };
      // A new model, or a radius change over 1%, forces a capture past the throttle; with radius
      // 200, a change of more than 2 counts.
      bool bougeOuRedimension = modele != dernierModele
          || Mathf.Abs(rayonMonde - dernierRayon) > rayonMonde * 0.01f;
      if (bougeOuRedimension) {
        dernierModele = modele; dernierRayon = rayonMonde;
      }
      if (portee == null) portee = new UI2OmbrePortee();

      Vector3 aUnivers = UI2EclairageDeVitrine.DirectionVersLaLumiere;

      // L'ombre ne se recalcule que quand son empreinte change ; une seule
      // capture est admise par image.
      float intervalle = 1f / Mathf.Max(1f, 120f);
      // When a probe setting is present, the fingerprint shortcut is skipped and the result is
      // never marked valid, so every call captures.
      bool capturePoseeParLTurc = UI2OmbrePortee.ReglageDeSonde != null;
      ulong empreinte = 0;
      bool empreinteCalculee = false;
      // Only a steady, already-live shadow may skip work: first the time and frame budgets, then a
      // matching valid fingerprint.
      if (!bougeOuRedimension && portee.Vivante && !capturePoseeParLTurc) {
        if (Application.isPlaying) {
          if (Time.unscaledTime < prochaineCapture) return;
          if (Time.frameCount == imageDuBudget
              && capturesDeLImage >= CapturesParImage) return;
        }
        UI2OmbrePortee.ReleverLesOccultants(modele, occultants);
        empreinte = portee.EmpreinteDesEntrees(occultants, repere, aUnivers);
        empreinteCalculee = true;
        if (empreinteValide && empreinte == derniereEmpreinte) {
          if (Application.isPlaying) {
            prochaineCapture = Time.unscaledTime + intervalle;
          }
          return;
        }
      } else {
        UI2OmbrePortee.ReleverLesOccultants(modele, occultants);
      }
      // The shared counter restarts on the first capture of a new frame.
      if (Time.frameCount != imageDuBudget) {
        imageDuBudget = Time.frameCount; capturesDeLImage = 0;
      }
      capturesDeLImage++;
      prochaineCapture = Time.unscaledTime + intervalle;
      if (!empreinteCalculee) {
        empreinte = portee.EmpreinteDesEntrees(occultants, repere, aUnivers);
      }

      bool etaitPrete = portee.Prete;
      portee.Rendre(occultants, repere, aUnivers, UI2Clair.OmbrePortee.Socle);
      NombreDeCaptures++;
      derniereEmpreinte = empreinte;
      empreinteValide = portee.Prete && !capturePoseeParLTurc;
      // The material is marked dirty only on the first pose, or when the texture or its ready
      // state changed.
      if (!texturePosee || etaitPrete != portee.Prete
          || derniereTexture != mainTexture) {
        texturePosee = true;
        derniereTexture = mainTexture;
        // La texture a changé : le matériau doit être rafraîchi.
        SetMaterialDirty();
      }
    }

    // ----------------------------------------------------------- mesh ---
    protected override void OnPopulateMesh(VertexHelper vh) {
      vh.Clear();
      Rect r = GetPixelAdjustedRect();
      Vector2 origine = new Vector2(
          r.xMin + UI2Clair.Scene3D.PlateauCentre.x * r.width,
          r.yMin + UI2Clair.Scene3D.PlateauCentre.y * r.height);
      float rx = UI2Clair.Scene3D.PlateauDemiAxe.x * r.width;
      float rz = UI2Clair.Scene3D.PlateauDemiAxe.y * r.height;
      if (rx <= 0.5f || rz <= 0.5f) return;

      const float marge = 1.05f;
      // Corners store ±1.05 in uv.xy and 0.5/1.05 ≈ 0.476 in uv.z for the material.
      float echelle = 0.5f / marge;
      UnityEngine.Color32 col32 = color;
      for (int i = 0; i < 4; i++) {
        float px = (i == 0 || i == 1) ? -marge : marge;
        float py = (i == 0 || i == 3) ? -marge : marge;
        vh.AddVert(new UIVertex {
          position = new Vector3(origine.x + px * rx, origine.y + py * rz, 0f),
          color = col32,
          uv0 = new Vector4(px, py, echelle, 0f),
        });
      }
      // The corners go (-,-), (-,+), (+,+), (+,-), so these two triangles cover the quad.
      vh.AddTriangle(0, 1, 2);
      vh.AddTriangle(2, 3, 0);
    }

    // ----------------------------------------------------- cycle de vie ---
    protected override void OnDisable() {
      Liberer();
      base.OnDisable();
    }

    protected override void OnDestroy() {
      Liberer();
      base.OnDestroy();
    }

    /// <summary>
    /// Releases the capture and clears the cached texture, model and fingerprint, so the next pose
    /// rebuilds from scratch.
    /// </summary>
    void Liberer() {
      if (portee != null) {
        portee.Liberer();
        portee = null;
      }
      texturePosee = false;
      derniereTexture = null;
      dernierModele = null;
      empreinteValide = false;
    }
  }
}
