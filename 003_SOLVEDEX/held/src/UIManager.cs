using UnityEngine;

public class UIManager : Singleton<UIManager>
{
}
