/*******************************Module*******************************/
 class  Module
 {
 /// <summary>
 /// Hands every argument unchanged to the static Nls2.ExtPart.calcf_ and narrows its result to
 /// short; the pointers are passed as they are, so nothing is copied here.
 /// </summary>
 public static unsafe short calcf_(short nbt,short nbg,short nbl,short nbc,double* t,double* g,double** x,double* f,double** df,short* le,short* ie)
{
 // An ExtPart instance is built and dropped before each static call.
 new Nls2.ExtPart();
 return (short)Nls2.ExtPart.calcf_(nbt,nbg,nbl,nbc,t,g,x,f,df,le,ie);
}
 /// <summary>
 /// Forwards to calcv_ in the same way, adding the b, v, dtv and dbv buffers.
 /// </summary>
 public static unsafe short calcv_(short nbt,short nbb,short nbg,short nbl,short nbc,double* t,double* b,double* g,double* f,double** df,double** x,double* v,double** dtv,double** dbv,short* le,short* ie)
{
 new Nls2.ExtPart();
 return (short)Nls2.ExtPart.calcv_(nbt,nbb,nbg,nbl,nbc,t,b,g,f,df,x,v,dtv,dbv,le,ie);
}
 /// <summary>
 /// Forwards to calcphi_ in the same way, including the Fsedo and dFsedo buffers.
 /// </summary>
 public static unsafe short calcphi_(short nbt,short nbg,short nbl,short nbc,double* t,double* g,double** x,double*** Fsedo,double*** dFsedo,double* f,double** df,short* le,short* ie)
{
 new Nls2.ExtPart();
 return (short)Nls2.ExtPart.calcphi_(nbt,nbg,nbl,nbc,t,g,x,Fsedo,dFsedo,f,df,le,ie);
}
}//end of class Module
