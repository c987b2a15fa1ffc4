//-----------------------------------------------------------------------------
//----- DbxObject.h : Declaration of the CDbxObject
#pragma once

#include "arxsdk.h"

class CDbxObject : public AcDbObject
{
public:
	ACRX_DECLARE_MEMBERS(CDbxObject) ;

	CDbxObject () ;
	virtual ~CDbxObject () ;

	virtual Acad::ErrorStatus dwgInFields (AcDbDwgFiler *pFiler) ;
} ;
