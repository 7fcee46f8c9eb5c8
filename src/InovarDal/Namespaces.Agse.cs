// Namespaces the AGSE files import whose types they do not use: they exist, empty.
namespace InovarDal.DAL { }
namespace InovarServices.FileExtractors { }
namespace ExportacaoIGEFE { }
namespace galnevex.Integrations.Tools { }
