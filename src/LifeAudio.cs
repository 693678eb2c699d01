/*
 * Half a second after starting, the server plays the layered entrance sound for a living body that
 * has no TimeEraseDecoy.
 */
using RoR2;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace Diavolo;

public sealed class LifeAudio : MonoBehaviour
{
	private IEnumerator Start()
	{
		yield return new WaitForSeconds(0.5f);
		var body = GetComponent<CharacterBody>();
		if (NetworkServer.active && body && body.healthComponent && body.healthComponent.alive && !GetComponent<TimeEraseDecoy>())
			DiavoloAudio.Layered(body, "entrance");
	}
}
