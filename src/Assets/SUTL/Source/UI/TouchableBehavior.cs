/*
 * Turns UI pointer events into overridable hooks for click, second click, long press, drag-in,
 * hover, and press and release. The static RecentTouched holds the last clicked instance. A repeat
 * click or drag-in on that instance calls the 2nd variants, which by default fall back to the
 * plain hooks. Update times how long the pointer stays down.
 */
using UnityEngine;
using UnityEngine.EventSystems;


public class TouchableBehavior : MonoBehaviour, IPointerClickHandler, IPointerDownHandler ,IPointerEnterHandler ,IPointerExitHandler, IPointerUpHandler
{
	public bool MouseDown;
	public float DownTime;

	void Update()
	{
		if( MouseDown )
		{
			DownTime += Time.deltaTime;
			// EndMouseDown clears MouseDown and the timer first, so the long press fires only once
			// per press after more than 0.3 seconds.
			if( DownTime > 0.3f )
			{
				EndMouseDown();
				OnLongClickEvent();
			}
		}
	}

	public void OnPointerClick( PointerEventData e )
	{
		if( RecentTouched == this )
		{
			OnClick2ndEvent();
		}
		else
		{
			RecentTouched = this;
			OnClickEvent();
		}
	}

	public void OnPointerDown( PointerEventData e )
	{
		MouseDown = true;
		OnMouseDownEvent();
	}

	public void OnPointerUp( PointerEventData e )
	{
		EndMouseDown();
		OnMouseUpEvent();
	}

	public void OnPointerEnter( PointerEventData e )
	{
		if( Input.GetMouseButton( 0 ) )
		{
			if( RecentTouched == this )
			{
				OnDragIn2ndEvent();
			}
			else if( !TouchDevice )
			{
				// On touch devices, dragging onto an item that was not the last one clicked
				// triggers nothing.
				OnDragInEvent();
			}
		}
		else
		{
			OnMouseOnEvent();
		}
	}

	public void OnPointerExit( PointerEventData e )
	{
		EndMouseDown();
		OnMouseOutEvent();
	}

	void EndMouseDown()
	{
		MouseDown = false;
		DownTime = 0;
	}


	public static bool TouchDevice = true;
	public static TouchableBehavior RecentTouched;

	public virtual void OnClickEvent()
	{
	}

	public virtual void OnClick2ndEvent()
	{
		OnClickEvent();
	}

	public virtual void OnLongClickEvent()
	{
	}

	public virtual void OnDragInEvent()
	{
	}

	public virtual void OnDragIn2ndEvent()
	{
		OnDragInEvent();
	}

	public virtual void OnMouseOnEvent()
	{
	}

	public virtual void OnMouseOutEvent()
	{
	}

	public virtual void OnMouseDownEvent()
	{
	}

	public virtual void OnMouseUpEvent()
	{
	}

	public virtual void OnSelectedEvent( bool IsSelected )
	{
	}

}
