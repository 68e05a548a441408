/*
 * Bullet marker styles for a control: none, cross or filled circle.
 */
namespace RENRIVAN.HstudioNG.UI.Framework.Controls {

	public enum BulletStyle {
		None, Cross, RoundFilled
	}
}
