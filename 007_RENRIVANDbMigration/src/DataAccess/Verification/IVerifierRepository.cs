/*
 * Parameterless, void contract for verifying the database content.
 */
namespace RENRIVAN.DbMigration.DataAccess.Verification
{
    internal interface IVerifierRepository
    {
        void DoVerifyDatabaseContent();        
    }    
}
