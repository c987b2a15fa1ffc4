//-----------------------------------------------------------------------------
//----- MyEntity.cpp : Implementation of CMyEntity
#include "StdAfx.h"
#include "MyEntity.h"

CMyEntity::CMyEntity () : AcDbEntity (), mRadius (1.0) {
}

CMyEntity::~CMyEntity () {
}

Acad::ErrorStatus CMyEntity::dwgOutFields (AcDbDwgFiler *pFiler) const {
	return (AcDbEntity::dwgOutFields (pFiler)) ;
}

Acad::ErrorStatus CMyEntity::dwgInFields (AcDbDwgFiler *pFiler) {
	return (AcDbEntity::dwgInFields (pFiler)) ;
}

Adesk::Boolean CMyEntity::worldDraw (AcGiWorldDraw *mode) {
	return (AcDbEntity::worldDraw (mode)) ;
}
