//-----------------------------------------------------------------------------
//----- DbxObject.cpp : Implementation of CDbxObject
#include "StdAfx.h"
#include "DbxObject.h"

CDbxObject::CDbxObject () : AcDbObject () {
}

CDbxObject::~CDbxObject () {
}

Acad::ErrorStatus CDbxObject::dwgInFields (AcDbDwgFiler *pFiler) {
	return (AcDbObject::dwgInFields (pFiler)) ;
}
