using UnityEngine;

public class ParticleManager : Singleton<ParticleManager>
{
}
