INSERT INTO SituacaoMatricula (PK_SituacaoMatricula, Abreviatura, Descricao) VALUES (1, 'MAT', 'Matriculado');
INSERT INTO Agrupamentos_MISI (Cod_Agrupamento, Nome_Agrupamento) VALUES (1000, 'Agrupamento de Escolas do Exemplo');
INSERT INTO Escolas_MISI (Cod_Escola, Nome, Agrup_ID) VALUES (1001, 'Escola Básica do Exemplo', 1000);
INSERT INTO C_Curso (PK_Curso, Nome, DecretoLei) VALUES (600, 'Ensino Básico', 'DL 55/2018');
INSERT INTO C_Disciplina (PK_Disciplina, NomeExtenso) VALUES (500, 'Matemática');
INSERT INTO C_MatrizCurricular (PK_MatrizCurricular, FK_Disciplina, FK_Curso, FK_GrupoOpcaoDisciplinar) VALUES (400, 500, 600, 0);
INSERT INTO M_Turma (PK_Turma, AnoLectivo, Designacao, FK_Escola, DadosExtra) VALUES (10, 2024, 'A', 1, NULL);
INSERT INTO M_OfertaCurricular (PK_OfertaCurricular, FK_MatrizCurricular, FK_Turma) VALUES (200, 400, 10);
INSERT INTO M_OfertaTurno (PK_OfertaTurno, FK_OfertaCurricular, Numero) VALUES (300, 200, 1);
INSERT INTO M_OfertaProfessor (FK_OfertaTurno, FK_Professor) VALUES (300, 7);
INSERT INTO D_EncarregadoEducacao (PK_EncarregadoEducacao, Nome, NIF, Tipo, FK_Naturalidade, FK_Nacionalidade, Residencia, FK_CodigoPostal, EMAIL, Telefone, FK_FormacaoProfissional, FK_Profissao, FK_SituacaoEmprego)
VALUES (50, 'Maria Silva', '198000050', 2, 620, 76, 'Rua das Flores, 1', 1, 'maria@exemplo.pt', '930000050', 3, 11, 1);
INSERT INTO M_Matricula (PK_Matricula, FK_Aluno, FK_Turma, FK_EncarregadoEducacao, DataSituacaoDaMatricula, DataMatricula, FK_SituacaoDaMatricula, FK_AnoNaTurma, fk_nivel, EscalaoAse, AlunoComEnsinoArticulado, TemComputador, TemInternet, UsaTransporte, AutorizaSairLivre, AutorizaSairAlmoco, AutorizaSairTempo, AlunoComNEE, CEI, NumeroOrdemTurma, ReduzTurma, TransitaExtenso)
VALUES (100, 1, 10, 50, NULL, '20240902', 1, 7, 3, 'A', 0, 1, 1, 0, 0, 1, 0, 0, 0, 5, 0, 'Transita');
INSERT INTO M_LinhaMatricula (PK_LinhaMatricula, FK_Matricula, FK_OfertaTurno, TransitaAno) VALUES (1000, 100, 300, 1);
INSERT INTO M_LinhaMatriculaNotas (PK_LinhaMatriculaNota, FK_LinhaMatricula, Nota1P, Nota2P, Nota3P, Nota1PPositiva, Nota2PPositiva, Nota3PPositiva) VALUES (700, 1000, '3', '4', '4', 1, 1, 1);
INSERT INTO M_LinhaMatriculaNotasIntercalares (PK_LinhaMatriculaNotasIntercalares, FK_LinhaMatricula, Nota1P, Nota2P, Nota3P, Nota1PPositiva, Nota2PPositiva, Nota3PPositiva) VALUES (710, 1000, 'Suficiente', NULL, NULL, 1, NULL, NULL);
INSERT INTO M_MatriculaFalta (PK_MatriculaFalta, FK_LinhaMatricula, DataFalta, HoraInicio, FK_TipoFalta) VALUES (800, 1000, '20241010', '08:15', 1);
INSERT INTO P_ProfessorSumario (PK_ProfessorSumario, FK_OfertaTurno, FK_Turma, FK_Disciplina, DataSumario) VALUES (900, 300, 10, 500, '20241010');
INSERT INTO P_ProfessorSumario (PK_ProfessorSumario, FK_OfertaTurno, FK_Turma, FK_Disciplina, DataSumario) VALUES (901, 300, 10, 500, '20250115');
