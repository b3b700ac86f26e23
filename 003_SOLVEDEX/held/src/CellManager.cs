using UnityEngine;

public class CellManager : Singleton<CellManager>
{
}
