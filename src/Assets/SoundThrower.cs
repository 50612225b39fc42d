/*
 * Plays a sound effect on enable or on click, after a delay of CastTime seconds. The delay runs as
 * a coroutine on the AudioManager singleton.
 */
using UnityEngine;
using System.Collections;

public class SoundThrower : TouchableBehavior
{
	public string key;
	public bool AutoCast;
	public bool CastWhenClick;
	public float CastTime;
	public FIXED_SOUND ThisSound;

	public enum FIXED_SOUND : int
	{
		BLANK,
		OK
	}

	public void DoAction()
	{
		switch( ThisSound )
		{
		// OK overwrites key with the cursor sound, while BLANK keeps whatever key is set.
		case FIXED_SOUND.OK:
			key = "cursor";
			break;
		default:
			break;
		}

		AudioManager.PlaySE( key );
	}

	void OnEnable()
	{
		if( AutoCast )
			Singleton< AudioManager >.Instance.StartCoroutine( CastSound() );
	}

	public override void OnClickEvent ()
	{
		base.OnClickEvent();

		if( CastWhenClick )
			Singleton< AudioManager >.Instance.StartCoroutine( CastSound() );
	}

	IEnumerator CastSound()
	{
		yield return new WaitForSeconds(CastTime);
		DoAction();
	}

}
