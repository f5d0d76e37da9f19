/*
 * Lists the license tiers, from Free up to lifetime Professional.
 */
namespace PgBackup.Services;

public enum Edition { Free, Lite, Standard, Professional, ProfessionalLifetime }
