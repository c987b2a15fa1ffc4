//-----------------------------------------------------------------------------
//----- acrxEntryPoint.cpp
//-----------------------------------------------------------------------------
#include "StdAfx.h"
#include "MyEntity.h"

//-----------------------------------------------------------------------------
#define szRDS _RXST("Adsk")

//-----------------------------------------------------------------------------
//----- ObjectARX EntryPoint
class CArxProjectApp : public AcRxArxApp {

public:
	CArxProjectApp () : AcRxArxApp () {}

	virtual AcRx::AppRetCode On_kInitAppMsg (void *pkt) {
		AcRx::AppRetCode retCode =AcRxArxApp::On_kInitAppMsg (pkt) ;
		return (retCode) ;
	}

	virtual AcRx::AppRetCode On_kUnloadAppMsg (void *pkt) {
		AcRx::AppRetCode retCode =AcRxArxApp::On_kUnloadAppMsg (pkt) ;
		return (retCode) ;
	}

	virtual void RegisterServerComponents () {
	}

	// ----- AdskSample.DrawCircle command (do not rename)
	static void AdskSampleDrawCircle(void)
	{
		// Add your code for command AdskSample.DrawCircle here
	}

	// ----- AdskSample.ListEntities command (do not rename)
	static void AdskSampleListEntities(void)
	{
		// Add your code for command AdskSample.ListEntities here
	}

	// ----- ads_circlearea symbol (do not rename)
	static int ads_circlearea(void)
	{
		// Add your code for the circlearea function here
		return (RSRTN) ;
	}
} ;

//-----------------------------------------------------------------------------
IMPLEMENT_ARX_ENTRYPOINT(CArxProjectApp)

ACED_ARXCOMMAND_ENTRY_AUTO(CArxProjectApp, AdskSample, DrawCircle, DrawCircleLocal, ACRX_CMD_TRANSPARENT, NULL)
ACED_ARXCOMMAND_ENTRY_AUTO(CArxProjectApp, AdskSample, ListEntities, ListEntitiesLocal, ACRX_CMD_MODAL | ACRX_CMD_USEPICKSET | ACRX_CMD_REDRAW, NULL)
ACED_ADSSYMBOL_ENTRY_AUTO(CArxProjectApp, circlearea, false)
