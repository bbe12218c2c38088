/*
 * A button that also fires its click when a drag ends on it, as long as the button itself moved
 * less than distance along an enabled axis. This lets a tap inside scrolling content still count
 * as a click. The invoked flag is reset on each press and lets only one of the drop and click
 * paths fire per press.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace CrossPromotion.UI
{
public class ScrollableButton : Button, IPointerDownHandler, IDropHandler
{
    public float distance = 50f;
    public bool horizontal = false;
    public bool vertical = false;
    /// <summary>
    /// These are the button's own world position, so they measure how far the scrolled content
    /// carried it, not the pointer.
    /// </summary>
    private float prvPos = 0;
    private float prvPosY = 0;

    private Transform _rT;

    private bool invoked;
    
    public override void OnPointerDown(PointerEventData eventData)
    {
        base.OnPointerDown(eventData);
        invoked = false;

        if (_rT == null)
            _rT = transform;

        // To get the position to compare
        // check for "horizontal"
        if (horizontal) prvPos = _rT.position.x;

        // check for "vertical"
        if (vertical)  prvPosY = _rT.position.y;
    }

    public void OnDrop(PointerEventData data) 
    {
		if(invoked)
			return;

		invoked = true;

		if (_rT == null || data.pointerDrag == null)
			return;
		
		// treat it as a click unless the button was dragged too far
        if (horizontal && Mathf.Abs(_rT.position.x - prvPos) < distance)
		{
            base.OnPointerClick(data);
		}
        else if (vertical && Mathf.Abs(_rT.position.y - prvPosY) < distance)
		{
            base.OnPointerClick(data);
        }
    }

	public override void OnPointerClick(PointerEventData eventData)
	{
		if(invoked)
			return;

		invoked = true;

		base.OnPointerClick(eventData);
		Debug.Log("OnPointerClick");
	}
}
}
