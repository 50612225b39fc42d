// Stand-in for Unity UI (UnityEngine.UI): the widgets' state, their value events and taps.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
	public interface ICanvasRaycastFilter
	{
		bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
	}
}

namespace UnityEngine.UI
{
	public class Graphic : MonoBehaviour
	{
		public Color color = Color.white;
	}

	public class MaskableGraphic : Graphic
	{
	}

	public class Text : MaskableGraphic
	{
		public string text = "";
	}

	public class Image : MaskableGraphic
	{
		public Sprite sprite;

		public void SetNativeSize()
		{
			// Uses the whole texture's size here, while Unity's Image sizes itself to the sprite's
			// rect scaled by its pixels per unit.
			if (sprite != null && sprite.texture != null) ((RectTransform)transform).sizeDelta = new Vector2(sprite.texture.width, sprite.texture.height);
		}
	}

	public class RawImage : MaskableGraphic
	{
		public Texture texture;

		public void SetNativeSize()
		{
			if (texture != null) ((RectTransform)transform).sizeDelta = new Vector2(texture.width, texture.height);
		}
	}

	public class RectMask2D : MonoBehaviour
	{
	}

	public class ScrollRect : MonoBehaviour
	{
		public float verticalNormalizedPosition;
	}

	public class Selectable : MonoBehaviour
	{
		public bool interactable = true;
	}

	/// <summary>
	/// Unlike Unity's Button, this one has no OnPointerClick, which Unity uses to fire onClick on a
	/// tap.
	/// </summary>
	public class Button : Selectable
	{
		public class ButtonClickedEvent : UnityEvent { }

		public ButtonClickedEvent onClick = new ButtonClickedEvent();

		// ISubmitHandler: a submit (the back key's EscKeyChild message) presses the button
		public void OnSubmit(BaseEventData eventData)
		{
			if (interactable) onClick.Invoke();
		}
	}

	public class Toggle : Selectable
	{
		public class ToggleEvent : UnityEvent<bool> { }

		public ToggleEvent onValueChanged = new ToggleEvent();
		[SerializeField] bool on = true;

		public bool isOn
		{
			get { return on; }
			set
			{
				if (on == value) return;
				on = value;
				onValueChanged.Invoke(on);
			}
		}
	}

	public class InputField : Selectable
	{
		public class SubmitEvent : UnityEvent<string> { }
		public class OnChangeEvent : UnityEvent<string> { }

		public SubmitEvent onEndEdit = new SubmitEvent();
		public OnChangeEvent onValueChanged = new OnChangeEvent();
		[SerializeField] string current = "";

		public string text
		{
			get { return current; }
			set
			{
				value = value ?? "";
				if (current == value) return;
				current = value;
				onValueChanged.Invoke(current);
			}
		}
	}

	public class Slider : Selectable
	{
		public class SliderEvent : UnityEvent<float> { }

		public SliderEvent onValueChanged = new SliderEvent();
		public float minValue;
		public float maxValue = 1f;
		[SerializeField] float current;

		public float value
		{
			get { return current; }
			set
			{
				value = Mathf.Clamp(value, minValue, maxValue);
				if (current == value) return;
				current = value;
				onValueChanged.Invoke(current);
			}
		}
	}

	public class Dropdown : Selectable
	{
		public class OptionData
		{
			public string text;
		}

		public class DropdownEvent : UnityEvent<int> { }

		public Text captionText;
		public List<OptionData> options = new List<OptionData>();
		public DropdownEvent onValueChanged = new DropdownEvent();
		[SerializeField] int current;

		public int value
		{
			get { return current; }
			set
			{
				if (options.Count == 0) return;
				value = Mathf.Clamp(value, 0, options.Count - 1);
				if (current == value) return;
				current = value;
				RefreshShownValue();
				onValueChanged.Invoke(current);
			}
		}

		public void ClearOptions()
		{
			options.Clear();
			current = 0;
			RefreshShownValue();
		}

		public void RefreshShownValue()
		{
			if (captionText != null) captionText.text = options.Count > 0 ? options[current].text : "";
		}
	}
}
