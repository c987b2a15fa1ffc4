//-----------------------------------------------------------------------------
//----- MyEntity.h : Declaration of the CMyEntity
#pragma once

#include "arxsdk.h"

class CMyEntity : public AcDbEntity
{
public:
	ACRX_DECLARE_MEMBERS(CMyEntity) ;

	CMyEntity () ;
	virtual ~CMyEntity () ;

	//----- AcDbObject protocols
	virtual Acad::ErrorStatus dwgOutFields (AcDbDwgFiler *pFiler) const ;
	virtual Acad::ErrorStatus dwgInFields (AcDbDwgFiler *pFiler) ;

	//----- AcDbEntity protocols
	virtual Adesk::Boolean worldDraw (AcGiWorldDraw *mode) ;

protected:
	double mRadius ;
} ;
