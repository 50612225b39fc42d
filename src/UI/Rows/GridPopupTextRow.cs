/*
 * Floating text that slides to a set local offset and then removes itself after a fixed lifetime.
 * Each enable resets the countdown and the position, and Update despawns the object when time runs
 * out.
 */
using UnityEngine;
using DG.Tweening;

public class GridPopupTextRow : MonoBehaviour {

	public Vector2 MoveTo = Vector2.zero;
	public float AutoDeleteTime = 2.5f;
	/// <summary>
	/// Time left in seconds. OnEnable copies AutoDeleteTime into it.
	/// </summary>
	public float AutoDelete = 2.5f;
	public float MoveTime = 2f;

	void OnEnable(){
        AutoDelete = AutoDeleteTime;
		// A zero-length tween snaps the object to the local origin. Only then are the slides on
		// each axis started, and an axis whose MoveTo is 0 does not move.
		transform.DOLocalMove(Vector2.zero,0).OnComplete( ()=>{
			if(MoveTo.x != 0){transform.DOLocalMoveX( MoveTo.x,MoveTime).SetEase(Ease.OutQuad);}
			if(MoveTo.y != 0){transform.DOLocalMoveY( MoveTo.y,MoveTime).SetEase(Ease.OutQuad);}
		});
	}

	void Update () {
        AutoDelete -= Time.deltaTime;
		if(AutoDelete <= 0){
			// Active tweens on the transform are killed before despawning, so none keep running on
			// the removed object.
			transform.DOKill();
			GOHelper.Despawn(gameObject);
		}
	}
}
