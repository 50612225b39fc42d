// Stand-in for UnityEngine.EventSystems: the pointer handler interfaces and their event data.
namespace UnityEngine.EventSystems
{
	public class BaseEventData
	{
	}

	/// <summary>
	/// Holds no pointer data here, unlike Unity's PointerEventData with its position and button.
	/// </summary>
	public class PointerEventData : BaseEventData
	{
	}

	public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
	public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
	public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
	public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
	public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
}
