/// <summary>
/// Surface irregularities of a creature, read against a primitive's skinning kind: a protrusion
/// is a free piece rigid on its own bone (CreaturePrimSkin kind 1: horns, spikes, crests).
/// </summary>
internal enum IrregularityKind
{
    None = 0,
    Protrusion = 1,
}
