using Godot;

/// <summary>
/// Gives the flat, toon-styled figures and objects their face: a shared shader
/// that can soften and pale a texture, tint the surfaces, and outline
/// everything through a second pass.
/// </summary>
public static class FigureStyle
{
    private const string FigureShaderPath = "res://assets/shaders/toon_figure.gdshader";
    private const string OutlineShaderPath = "res://assets/shaders/toon_outline.gdshader";
    private static Shader _figureShader;
    private static ShaderMaterial _outline;

    /// <summary>
    /// Restyle every mesh under the root. detail is 0 (keep the sample texture
    /// as is) to 1 (fully softened into a flat toon style).
    /// </summary>
    public static void Apply(Node3D root, Color tint, bool outline = true, float detail = 0f)
    {
        // Shaders load once and are shared by every styled mesh.
        _figureShader ??= GD.Load<Shader>(FigureShaderPath);
        if (outline) _outline ??= new ShaderMaterial { Shader = GD.Load<Shader>(OutlineShaderPath) };
        foreach (Node node in root.FindChildren("*", "MeshInstance3D"))
        {
            if (node is not MeshInstance3D mesh) continue;
            // Loops over override slots, one per surface, while reading the active material, so
            // inherited mesh materials are replaced too.
            for (int surface = 0; surface < mesh.GetSurfaceOverrideMaterialCount(); surface++)
            {
                // Only standard materials are restyled; shader materials and others stay as they
                // are.
                if (mesh.GetActiveMaterial(surface) is not StandardMaterial3D material) continue;
                // Transparent surfaces are skipped because the toon shader and outline pass are
                // built for opaque ones.
                if (material.Transparency != BaseMaterial3D.TransparencyEnum.Disabled) continue;
                var styled = new ShaderMaterial { Shader = _figureShader };
                // The model's own albedo colour is multiplied by the tint, so white tint keeps the
                // original colour.
                styled.SetShaderParameter("tint", material.AlbedoColor * tint);
                if (material.AlbedoTexture != null)
                    styled.SetShaderParameter("albedo_tex", material.AlbedoTexture);
                else styled.SetShaderParameter("soften", 0f);
                if (detail > 0f && material.AlbedoTexture != null)
                {
                    // Detail is clamped to 0 to 1; at 0.5, soften is 0.475 and saturation 0.69.
                    float d = Mathf.Clamp(detail, 0f, 1f);
                    styled.SetShaderParameter("soften", Mathf.Lerp(0.95f, 0f, d));
                    styled.SetShaderParameter("flatten", Mathf.Lerp(0.45f, 0f, d));
                    styled.SetShaderParameter("saturation", Mathf.Lerp(0.38f, 1f, d));
                    styled.SetShaderParameter("contrast", Mathf.Lerp(0.7f, 1f, d));
                    styled.SetShaderParameter("brightness", Mathf.Lerp(1.12f, 1f, d));
                }
                // The outline is one shared material used as a second pass for every surface.
                if (outline) styled.NextPass = _outline;
                mesh.SetSurfaceOverrideMaterial(surface, styled);
            }
        }
    }
}
