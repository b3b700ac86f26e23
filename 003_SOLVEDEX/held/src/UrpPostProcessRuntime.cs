using UnityEngine;

public class UrpPostProcessRuntime : MonoBehaviour
{
}
