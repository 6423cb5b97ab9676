namespace BrataTra {
  public sealed class EnrollmentResponse {
   public bool ok {get;set;}
   public string requestId {get;set;}
   public string pollSecret {get;set;}
   public long expiresAt {get;set;}
   public bool approved {get;set;}
   public bool rejected {get;set;}
   public long storeId {get;set;}
   public string credential {get;set;}
   public string error {get;set;}
  }
}
