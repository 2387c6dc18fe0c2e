/*
 * Holds a server capabilities record that derived proxies query by name, and renders it as text.
 */
using System;
using WCFInterface = Minotra.CCT.WCF;

namespace Minotra.CCT.ProxyLayer
{
	internal class CapabilitiesProxy : ICapabilities
	{
		protected WCFInterface.CCTResourceCapabilities _caps;


		public CapabilitiesProxy(WCFInterface.CCTResourceCapabilities caps)
		{
			if (caps != null)
			{
				_caps = caps;
			}
			else
			{
				// A null record is replaced with an empty one, so _caps is not null after
				// construction and neither the subclass getters nor ToString need a null check.
				_caps = new WCFInterface.CCTResourceCapabilities();
			}
		}


		/**************************************************************************************************************************/
		/* Render as text
		/**************************************************************************************************************************/

		public override String ToString()
		{
			return _caps.ToString();
		}
	}
}
