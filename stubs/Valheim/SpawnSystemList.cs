// Stand-in for the game's SpawnSystemList: a plain stand-in (a list of spawners that a SpawnSystem draws from).
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}
