//-----------------------------------------------------------------------------
//----- acrxEntryPoint.cpp
//-----------------------------------------------------------------------------
#include "arxsdk.h"

//-----------------------------------------------------------------------------
#define szRDS _RXST("Adsk")

//-----------------------------------------------------------------------------
//----- ObjectARX EntryPoint
class CArxToolsApp : public AcRxArxApp {

public:
	CArxToolsApp () : AcRxArxApp () {}

	// ----- AdskTools.Measure command (do not rename)
	static void AdskToolsMeasure(void)
	{
		// Add your code for command AdskTools.Measure here
	}
} ;

//-----------------------------------------------------------------------------
IMPLEMENT_ARX_ENTRYPOINT(CArxToolsApp)

ACED_ARXCOMMAND_ENTRY_AUTO(CArxToolsApp, AdskTools, Measure, MeasureLocal, ACRX_CMD_MODAL, NULL)
