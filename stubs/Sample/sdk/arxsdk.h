// A small header in the manner of the SDK: the base classes that the sample's classes derive from.
#pragma once

#define ACRX_DECLARE_MEMBERS(CLASS_NAME) static CLASS_NAME *cast (const AcRxObject *inPtr)

namespace Acad { enum ErrorStatus { eOk = 0, eInvalidInput = 3 } ; }
namespace Adesk { typedef bool Boolean ; }
namespace AcRx { enum AppRetCode { kRetOK = 0 } ; }

class AcDbDwgFiler ;
class AcDbDxfFiler ;
class AcGiWorldDraw ;
class AcGiViewportDraw ;
class AcGeMatrix3d ;
class AcDbExtents ;

class AcRxObject
{
public:
	ACRX_DECLARE_MEMBERS(AcRxObject) ;
	virtual ~AcRxObject () ;
	virtual AcRxObject *clone () const ;
	virtual Acad::ErrorStatus copyFrom (const AcRxObject *other) ;
	virtual Adesk::Boolean isEqualTo (const AcRxObject *other) const ;
} ;

class AcDbObject : public AcRxObject
{
public:
	ACRX_DECLARE_MEMBERS(AcDbObject) ;
	virtual Acad::ErrorStatus dwgInFields (AcDbDwgFiler *pFiler) ;
	virtual Acad::ErrorStatus dwgOutFields (AcDbDwgFiler *pFiler) const ;
	virtual Acad::ErrorStatus dxfInFields (AcDbDxfFiler *pFiler) ;
	virtual Acad::ErrorStatus dxfOutFields (AcDbDxfFiler *pFiler) const ;
	virtual void modified (const AcDbObject *) ;
	virtual void erased (const AcDbObject *, Adesk::Boolean) ;
	static int objectCount () ;

protected:
	virtual Acad::ErrorStatus subErase (Adesk::Boolean erasing) ;
	virtual Acad::ErrorStatus subClose () ;
} ;

class AcDbEntity : public AcDbObject
{
public:
	ACRX_DECLARE_MEMBERS(AcDbEntity) ;
	virtual Adesk::Boolean worldDraw (AcGiWorldDraw *mode) ;
	virtual void viewportDraw (AcGiViewportDraw *mode) ;
	virtual void list () const ;
	virtual Acad::ErrorStatus transformBy (const AcGeMatrix3d &xform) ;
	virtual Acad::ErrorStatus getGeomExtents (AcDbExtents &extents) const ;
} ;

class AcRxArxApp
{
public:
	AcRxArxApp () ;
	virtual AcRx::AppRetCode On_kInitAppMsg (void *pkt) ;
	virtual AcRx::AppRetCode On_kUnloadAppMsg (void *pkt) ;
	virtual void RegisterServerComponents () ;
} ;
