/// <summary>How a repeated piece is laid out: a row, a fan, a cluster or a shell around the body.</summary>
internal enum CreatureArrayMode
{
    Row = 0,
    Fan = 1,
    Cluster = 2,
    Shell = 3,
}
